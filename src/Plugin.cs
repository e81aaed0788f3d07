/*
 * Loads the mod under BepInEx. Awake stores the logger, then passes the shared config file and
 * Harmony instance to each feature's Install in turn: stamina first, then named messages and
 * config sync, then the navmesh, map, recording and profiling features.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Multipla.Diagnostics;
using Multipla.Networking;
using Multipla.Performance;
using Multipla.PortableMap;
using Multipla.Recordings;
using Multipla.Stamina;

namespace Multipla;

// One entry point for all features; they share a single Harmony instance.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(OutsideNavMesh.NavMeshLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(JllPropNavMesh.JllGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PortableMapPatches.RestoreMapperGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(Recordings.DeathCause.CoronerGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so every patch made here is owned under this string.
    /// </summary>
    public const string Guid = "drarara.Multipla";
    public const string Name = "Multipla";
    public const string Version = "0.5.0";

    /// <summary>
    /// Null until Awake sets it, which happens before any feature installs, so the features' static
    /// code can log through it.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;

    private void Awake()
    {
        Log = Logger;
        var harmony = new Harmony(Guid);

        // Patches only when its Enabled entry is on at startup, then sets the active settings from
        // the local config.
        StaminaState.Install(Config, harmony);
        harmony.PatchAll(typeof(NamedMessages));
        ConfigSync.Install();

        OutsideNavMesh.Install(Config, harmony);
        JllPropNavMesh.Install(Config, harmony);
        PortableMapPatches.Install(Config, harmony);
        RecordingPatches.Install(Config, harmony);
        RoundProfiler.Install(Config, harmony);

        Log.LogInfo($"{Name} {Version} loaded.");
    }
}
