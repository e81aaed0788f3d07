// Stand-in for Unity's navigation: NavMeshSurface (blocking BuildNavMesh, asynchronous UpdateNavMesh that finishes
// some frames later), NavMeshData, NavMeshBuilder.Cancel and AsyncOperation. No mesh is computed; builds are counted.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal static readonly List<AsyncOperation> Running = new();
        internal int framesLeft;
        internal bool cancelled;
        internal Action finish;

        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed;

        /// <summary>Counts down running operations; a finished or cancelled one raises completed.</summary>
        internal static void Tick()
        {
            foreach (var operation in Running.ToList())
            {
                if (!operation.cancelled && --operation.framesLeft > 0) continue;
                Running.Remove(operation);
                operation.isDone = true;
                if (!operation.cancelled) operation.finish();
                EngineLoop.Guard(() => operation.completed?.Invoke(operation), "AsyncOperation.completed");
            }
        }
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshData : Object
    {
        private static int serials;

        public NavMeshData() => StandInSerial = ++serials;
        public NavMeshData(int agentTypeID) : this() { }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }

        /// <summary>Stand-in: a unique number per NavMeshData.</summary>
        public int StandInSerial { get; }
        internal AsyncOperation building;
    }

    public static class NavMeshBuilder
    {
        /// <summary>The build writing into this data finishes without building.</summary>
        public static void Cancel(NavMeshData data)
        {
            if (data?.building is { isDone: false } operation) operation.cancelled = true;
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public NavMeshData navMeshData { get; set; }

        /// <summary>Stand-in: completed builds, blocking or asynchronous, and asynchronous builds in flight.</summary>
        public int StandInBuilds { get; private set; }
        public int StandInPending => AsyncOperation.Running.Count(o => ReferenceEquals(o.finish.Target, this) && !o.cancelled);

        /// <summary>Stand-in: whether the current data is registered with the navigation world.</summary>
        public bool StandInDataAdded { get; private set; }

        public void BuildNavMesh()
        {
            var data = new NavMeshData(agentTypeID) { name = name, position = transform.position, rotation = transform.rotation };
            RemoveData();
            navMeshData = data;
            AddData();
            StandInBuilds++;
        }

        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            var operation = new AsyncOperation { framesLeft = 30 };
            operation.finish = Built;
            data.building = operation;
            AsyncOperation.Running.Add(operation);
            return operation;
        }

        private void Built() => StandInBuilds++;

        public void AddData() => StandInDataAdded = navMeshData != null;
        public void RemoveData() => StandInDataAdded = false;
    }
}
