using Multipla.Il;

namespace Multipla.Performance;

/// <summary>
/// OutsideNavMesh's two patch points.
///
/// SpawnOutsideHazards:
/// <code>
/// GameObject.FindGameObjectWithTag("OutsideAINode")
///     .GetComponent&lt;NavMeshSurface&gt;()
///     .BuildNavMesh();
/// bakedNavMesh = true;
/// </code>
/// One rebuild per round.
/// </summary>
internal static class OutsideNavMeshIl
{
    /// <summary>
    /// OutsideNavMesh.StartRebuild's name, which BakedFlag matches.
    /// </summary>
    public const string RebuildMethod = nameof(OutsideNavMesh.StartRebuild);

    /// <summary>
    /// The four steps restrict the match to the BuildNavMesh call directly followed by the flag
    /// store. It is expected once.
    /// </summary>
    public static readonly IlPattern Build = new("SpawnOutsideHazards: BuildNavMesh then bakedNavMesh = true", 1,
        new IlStep("callvirt", Member: "BuildNavMesh"),
        new IlStep("ldarg.0"),
        new IlStep("ldc.i4.1"),
        new IlStep("stfld", Member: "bakedNavMesh"));

    /// <summary>
    /// Can only match after Build has been replaced, because vanilla IL contains no call to
    /// StartRebuild.
    /// </summary>
    public static readonly IlPattern BakedFlag = new("SpawnOutsideHazards: bakedNavMesh = true after the rebuild call", 1,
        new IlStep("call", Member: RebuildMethod),
        new IlStep("ldarg.0"),
        new IlStep("ldc.i4.1"),
        new IlStep("stfld", Member: "bakedNavMesh"));
}
