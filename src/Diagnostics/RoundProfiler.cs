using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;

namespace Multipla.Diagnostics;

/// <summary>
/// Times what the plug-in does off the main thread and reports it once per round, when the round
/// ends.
/// </summary>
[HarmonyPatch]
internal static class RoundProfiler
{
    private static ConfigEntry<bool> enabled;

    /// <summary>By name: how many times it ran this round, for how long in all and at the longest.</summary>
    private static readonly Dictionary<string, (int Count, double TotalMs, double LongestMs)> Entries = new();

    public static void Install(ConfigFile config, Harmony harmony)
    {
        enabled = config.Bind("Diagnostics", "RoundProfiler", false,
            "Po każdej rundzie zapisuje w logu, ile trwało to, co mod robi w tle (przeliczanie siatki ścieżek i " +
            "jej podmiana). Przydatne przy zgłaszaniu problemów z wydajnością.");
        // Off means nothing is patched and nothing is kept.
        if (!enabled.Value) return;
        harmony.PatchAll(typeof(RoundProfiler));
    }

    /// <summary>Milliseconds since a <see cref="Stopwatch.GetTimestamp"/> value.</summary>
    public static double Since(long stopwatchTimestamp) =>
        (Stopwatch.GetTimestamp() - stopwatchTimestamp) * 1000.0 / Stopwatch.Frequency;

    /// <summary>Keeps one timing for the current round.</summary>
    public static void Record(string name, double ms)
    {
        if (!enabled.Value) return;
        var (count, total, longest) = Entries.GetValueOrDefault(name);
        Entries[name] = (count + 1, total + ms, System.Math.Max(longest, ms));
    }

    /// <summary>The ship leaving ends the round: its timings are logged and forgotten.</summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    [HarmonyPostfix]
    private static void Report()
    {
        if (Entries.Count == 0)
        {
            Plugin.Log.LogInfo("Round profile: nothing ran in the background this round.");
            return;
        }
        foreach (var (name, (count, total, longest)) in Entries)
        {
            Plugin.Log.LogInfo($"Round profile: {name}: {count}x, total {total:F1} ms, longest {longest:F1} ms.");
        }
        Entries.Clear();
    }
}
