using System.Collections.Generic;
using System.Diagnostics;
using Multipla.Diagnostics;
using Unity.AI.Navigation;
using UnityEngine.AI;

namespace Multipla.Performance;

/// <summary>
/// Rebuilds a surface's navmesh asynchronously into fresh data and swaps it into the
/// surface once it is finished:
/// <code>
/// surface.RemoveData();
/// surface.navMeshData = data;
/// surface.AddData();
/// </code>
/// </summary>
internal static class BackgroundNavMesh
{
    /// <summary>
    /// One build in flight per surface. The value is the data that surface will take when its build
    /// completes, so a callback whose data no longer matches knows it was superseded or finished by
    /// FinishNow.
    /// </summary>
    private static readonly Dictionary<NavMeshSurface, NavMeshData> Pending = new();

    public static void Start(NavMeshSurface surface, string requester, System.Action finished = null)
    {
        // No data yet: there is nothing to swap, so the vanilla blocking build runs.
        if (surface.navMeshData == null)
        {
            surface.BuildNavMesh();
            finished?.Invoke();
            return;
        }

        var data = new NavMeshData(surface.agentTypeID)
        {
            position = surface.transform.position,
            rotation = surface.transform.rotation,
        };

        // Only the freshest build wins; a superseded one is cancelled.
        bool hadPending = Pending.TryGetValue(surface, out var superseded);
        Pending[surface] = data;
        if (hadPending)
            NavMeshBuilder.Cancel(superseded);

        // Taken before the async build starts, so the first profiler entry measures the whole
        // background build.
        var started = Stopwatch.GetTimestamp();
        surface.UpdateNavMesh(data).completed += _ => SwapIn(surface, data, requester, started, finished);
    }

    /// <summary>
    /// Finishes the rebuild synchronously if one is still running, discarding the
    /// async result. Returns whether there was one.
    /// </summary>
    public static bool FinishNow(NavMeshSurface surface)
    {
        if (!Pending.TryGetValue(surface, out var data)) return false;
        Pending.Remove(surface);
        NavMeshBuilder.Cancel(data);
        surface.BuildNavMesh();
        return true;
    }

    private static void SwapIn(NavMeshSurface surface, NavMeshData data, string requester, long started, System.Action finished)
    {
        // A superseded or force-finished build drops its result here, and its finished callback
        // never runs. After a supersede only the newest caller's callback runs.
        if (!Pending.TryGetValue(surface, out var current) || current != data) return;
        Pending.Remove(surface);

        RoundProfiler.Record($"Siatka w tle: {requester}", RoundProfiler.Since(started));

        // The entry is removed before this check, so a surface destroyed during the build does not
        // stay in Pending.
        if (surface == null) return;

        var swapped = Stopwatch.GetTimestamp();
        data.name = surface.gameObject.name;
        // The old data is unregistered before it is replaced, because afterwards the surface no
        // longer refers to it.
        surface.RemoveData();
        surface.navMeshData = data;

        // Only an active surface registers its data with the world.
        if (surface.isActiveAndEnabled) surface.AddData();

        RoundProfiler.Record($"Siatka: podmiana ({requester})", RoundProfiler.Since(swapped));
        finished?.Invoke();
    }
}
