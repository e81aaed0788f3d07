using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Multipla.Il;
using Unity.AI.Navigation;

namespace Multipla.Performance;

/// <summary>
/// JLL's JRandomPropPlacer rebuilds the outdoor surface after placing props:
/// <code>
/// GameObject.FindGameObjectWithTag("OutsideAINode").gameObject.GetComponent&lt;NavMeshSurface&gt;().BuildNavMesh();
/// </code>
/// <see cref="Active"/> decides between the background rebuild and the vanilla
/// blocking build. The call is replaced with a helper by IL.
/// </summary>
internal static class JllPropNavMesh
{
    /// <summary>
    /// The transpiler is only installed when a plugin with this GUID is loaded.
    /// </summary>
    public const string JllGuid = "JacobG5.JLL";

    /// <summary>What this client would do on its own.</summary>
    private static ConfigEntry<bool> enabled;

    /// <summary>
    /// What this client does on its next rebuild. The host keeps the local value,
    /// clients take whatever the host sends (<see cref="ApplyHostSetting"/>).
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>The value set in this client's own config file.</summary>
    public static bool Local => enabled.Value;

    public static void Install(ConfigFile config, Harmony harmony)
    {
        enabled = config.Bind("Performance", "AsyncJllPropNavMesh", true,
            "Przelicza w tle siatkę ścieżek po rozstawieniu obiektów przez JLL (JRandomPropPlacer, niektóre " +
            "księżyce z modów) zamiast zamrażać grę. W grze wieloosobowej obowiązuje ustawienie hosta.");
        // Starts at the local value, so a host or single player uses its own setting without any
        // message.
        Active = Local;

        // The entry is bound even without JLL, so the setting stays in the config file and the
        // settings message always has a value to send.
        if (!Chainloader.PluginInfos.ContainsKey(JllGuid)) return;

        var placer = AccessTools.TypeByName(JllPropNavMeshIl.PlacerType);
        var spawn = AccessTools.Method(placer, JllPropNavMeshIl.SpawnMethod);
        if (spawn == null)
        {
            Plugin.Log.LogError($"{JllPropNavMeshIl.PlacerType}.{JllPropNavMeshIl.SpawnMethod} not found in this JLL version; its navmesh rebuild stays vanilla.");
            return;
        }
        harmony.Patch(spawn, transpiler: new HarmonyMethod(typeof(JllPropNavMesh), nameof(Transpiler)));
    }

    /// <summary>The host's value, received with the settings message.</summary>
    public static void ApplyHostSetting(bool hostEnabled) => Active = hostEnabled;

    /// <summary>
    /// ConfigSync calls this when hosting starts, before a client requests settings, and on
    /// leaving. A host's value therefore never carries into the next session.
    /// </summary>
    public static void ResetToLocal() => Active = Local;

    /// <summary>The navmesh rebuild the prop placer used to block for.</summary>
    public static void Rebuild(NavMeshSurface surface)
    {
        // Takes the surface the replaced instance call would have been invoked on, so the static
        // call consumes the same stack value. A background build of the surface still pending is
        // finished blocking instead, so its older data is not swapped in afterwards.
        if (Active) BackgroundNavMesh.Start(surface, "JLL JRandomPropPlacer");
        else if (!BackgroundNavMesh.FinishNow(surface)) surface.BuildNavMesh();
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        // Offset 0 replaces the BuildNavMesh call itself. If the count is not 2, SpawnProps stays
        // as compiled.
        HarmonyIl.TryReplace(code, JllPropNavMeshIl.Build, 0,
            () => [CodeInstruction.Call(typeof(JllPropNavMesh), nameof(Rebuild))]);
        return code;
    }
}
