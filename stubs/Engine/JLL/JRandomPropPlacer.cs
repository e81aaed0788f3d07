// Stand-in for JLL's JRandomPropPlacer (a moon component of the JLL plugin): places random props outdoors, then
// rebuilds the outdoor navmesh and its own custom surface.
using System;
using System.Runtime.CompilerServices;
using Unity.AI.Navigation;
using UnityEngine;

namespace JLL.Components;

public class JRandomPropPlacer : MonoBehaviour
{
    public NavMeshSurface navMeshSurface;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnProps()
    {
        Console.Out.WriteLine("[Game] JRandomPropPlacer: props placed; rebuilding the outdoor and custom navmeshes.");
        GameObject.FindGameObjectWithTag("OutsideAINode").gameObject.GetComponent<NavMeshSurface>().BuildNavMesh();
        if (navMeshSurface != null) navMeshSurface.BuildNavMesh();
    }
}
