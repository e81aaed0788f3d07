using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Multipla.Diagnostics;
using Multipla.Il;
using Unity.AI.Navigation;

namespace Multipla.Performance;

/// <summary>
/// Vanilla RoundManager.SpawnOutsideHazards rebuilds the outdoor navmesh on the main
/// thread and freezes the game after landing:
/// <code>
/// GameObject.FindGameObjectWithTag("OutsideAINode")
///     .GetComponent&lt;NavMeshSurface&gt;()
///     .BuildNavMesh();
/// bakedNavMesh = true;
/// </code>
/// <para>
/// The call is replaced with a background rebuild and the flag is set when the new
/// data is swapped in. If the rebuild is still running when the outside enemies are
/// predicted, it is finished on the main thread first.
/// </para>
/// <para>
/// NavMeshLib also rebuilds the outdoor surface in the background, so the
/// replacement stands down while NavMeshLib is installed.
/// </para>
/// </summary>
[HarmonyPatch(typeof(RoundManager))]
internal static class OutsideNavMesh
{
    /// <summary>
    /// While a plugin with this GUID is loaded, neither patch in this class is applied.
    /// </summary>
    public const string NavMeshLibGuid = "T-Rizzle.NavMeshLib";

    /// <summary>The off switch keeps the vanilla behaviour.</summary>
    private static ConfigEntry<bool> enabled;

    /// <summary>The surface whose rebuild is still running.</summary>
    private static NavMeshSurface pendingSurface;

    public static void Install(ConfigFile config, Harmony harmony)
    {
        enabled = config.Bind("Performance", "AsyncOutsideNavMesh", true,
            "Przelicza siatkę ścieżek potworów na zewnątrz w tle zamiast zamrażać grę po lądowaniu. Wyłącza się sam, gdy jest NavMeshLib, który robi to samo.");
        // Off means nothing is patched, including the prefix on PredictAllOutsideEnemies.
        if (!enabled.Value) return;

        if (Chainloader.PluginInfos.ContainsKey(NavMeshLibGuid))
        {
            Plugin.Log.LogInfo("NavMeshLib already rebuilds the outdoor navmesh in the background; Multipla leaves it to NavMeshLib.");
            return;
        }

        // Runs only after both checks, because this applies every HarmonyPatch in the class.
        harmony.PatchAll(typeof(OutsideNavMesh));
    }

    /// <summary>Replaces the blocking rebuild and the flag set right after it.</summary>
    [HarmonyPatch("SpawnOutsideHazards")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> SpawnOutsideHazardsTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        // Offset 0 swaps only the callvirt. The following flag store stays, which is what
        // BakedFlag then looks for.
        if (HarmonyIl.TryReplace(code, OutsideNavMeshIl.Build, 0,
                () => [CodeInstruction.Call(typeof(OutsideNavMesh), nameof(StartRebuild))]))
        {
            // The flag becomes whether the rebuild has already finished.
            HarmonyIl.TryReplace(code, OutsideNavMeshIl.BakedFlag, 2,
                () => [CodeInstruction.Call(typeof(OutsideNavMesh), nameof(BakedNow))]);
        }

        return code;
    }

    public static void StartRebuild(NavMeshSurface surface)
    {
        // Must be set before Start. Without existing data, Start builds blocking and calls
        // Finished immediately, which clears this, so BakedNow then returns true.
        pendingSurface = surface;
        BackgroundNavMesh.Start(surface, "SpawnOutsideHazards", Finished);
    }

    /// <summary>Whether the rebuild behind <see cref="StartRebuild"/> already finished.</summary>
    public static bool BakedNow() => pendingSurface == null;

    private static void Finished()
    {
        pendingSurface = null;
        // The round manager may be gone by the time the background build completes.
        if (RoundManager.Instance != null) RoundManager.Instance.bakedNavMesh = true;
    }

    /// <summary>
    /// If the rebuild is still running when the outside enemies are predicted,
    /// finish it on the main thread first.
    /// </summary>
    [HarmonyPatch("PredictAllOutsideEnemies")]
    [HarmonyPrefix]
    private static void FinishBeforeNests(RoundManager __instance)
    {
        // Cleared first so that this prefix handles a pending surface only once.
        var surface = pendingSurface;
        pendingSurface = null;
        if (surface == null) return;
        // When FinishNow returns false, a newer caller (JLL's prop placer) superseded this rebuild
        // and has rebuilt the surface by now; Finished never runs then.
        bool finishedNow = BackgroundNavMesh.FinishNow(surface);

        // The cancelled or superseded async build never reaches SwapIn's swap or Finished, so the
        // flag is set here.
        __instance.bakedNavMesh = true;
        if (finishedNow) Plugin.Log.LogWarning("Outdoor navmesh was still rebuilding when enemy nests were placed; finished it on the main thread.");
    }
}
