using Multipla.Il;

namespace Multipla.Performance;

/// <summary>
/// JllPropNavMesh's patch point.
///
/// The replaced rebuild is
/// <code>
/// GameObject.FindGameObjectWithTag("OutsideAINode").gameObject.GetComponent&lt;NavMeshSurface&gt;().BuildNavMesh();
/// </code>
/// expected twice in SpawnProps.
/// </summary>
internal static class JllPropNavMeshIl
{
    public const string PlacerType = "JLL.Components.JRandomPropPlacer";
    public const string SpawnMethod = "SpawnProps";
    public const string RebuildMethod = "Rebuild";

    /// <summary>
    /// Only the opcode and member name are compared. Any count other than 2 leaves SpawnProps
    /// vanilla.
    /// </summary>
    public static readonly IlPattern Build = new("JRandomPropPlacer.SpawnProps: BuildNavMesh on the outdoor and custom surfaces", 2,
        new IlStep("callvirt", Member: "BuildNavMesh"));
}
