// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the plain Harmony package lacks.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // Applies the patches declared on one class.
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
