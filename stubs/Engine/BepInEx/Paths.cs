// Stand-in for BepInEx's Paths: where plugin config files live (settable by the stand-in game).
using System;
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
}
