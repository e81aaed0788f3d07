using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Multipla.Il;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Multipla.Stamina;

// Speed is not changed: the same walk and sprint as in vanilla, just for longer.
// DurationMultiplier multiplies the time the meter drains while sprinting,
// JumpCostMultiplier the cost of every jump; the time it takes to refill a fully
// empty meter is left as is.

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class StaminaPatches
{
    // When the stamina ran out last: the next sprint waits until the configured
    // pause ends.
    private static float emptyAt = float.NegativeInfinity;

    /// <summary>
    /// Before the meter first empties, emptyAt is negative infinity, so this is infinite and no
    /// rest applies.
    /// </summary>
    private static float SecondsSinceEmpty => UnityEngine.Time.time - emptyAt;

    // The four methods below are called from the transpiled IL.

    public static float StartThreshold() => StaminaRules.StartThreshold(StaminaState.Active, SecondsSinceEmpty);
    public static float RecoverThreshold() => StaminaRules.RecoverThreshold(StaminaState.Active);

    /// <summary>
    /// This call replaces the ldfld itself, so it takes the player reference that ldfld would have
    /// consumed from the stack.
    /// </summary>
    public static float DrainTime(PlayerControllerB player) =>
        StaminaRules.DrainTime(player.sprintTime, StaminaState.Active);

    public static float JumpCost() => StaminaRules.JumpCost(StaminaState.Active);

    [HarmonyPatch("Update")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        // Starting a run demands a vanilla meter of 30%.
        code.TryReplace(StaminaIl.StartThreshold, 2,
            () => [CodeInstruction.Call(typeof(StaminaPatches), nameof(StartThreshold))]);

        return code;
    }

    [HarmonyPatch("LateUpdate")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> LateUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        // Running out of stamina, and recovering.
        code.TryReplace(StaminaIl.RecoverThreshold, 2,
            () => [CodeInstruction.Call(typeof(StaminaPatches), nameof(RecoverThreshold))]);

        // Index 0 swaps the ldfld sprintTime, so the div that follows divides by the stretched
        // time.
        code.TryReplace(StaminaIl.DrainTime, 0,
            () => [CodeInstruction.Call(typeof(StaminaPatches), nameof(DrainTime))]);

        return code;
    }

    [HarmonyPatch("Jump_performed")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> JumpTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        // Index 1 is the 0.08 constant, so the sub subtracts the scaled cost.
        code.TryReplace(StaminaIl.JumpCost, 1,
            () => [CodeInstruction.Call(typeof(StaminaPatches), nameof(JumpCost))]);

        return code;
    }

    // The start threshold is lower (0.1 instead of vanilla 0.3), the bar is
    // drawn at its maximum and turns vanilla red while resting from exhaustion.
    private static readonly Color ExhaustedColor = new(0.9f, 0.1f, 0f);
    /// <summary>
    /// Cached the first time the bar is seen, so the vanilla color can be restored after it turns
    /// red.
    /// </summary>
    private static Color? normalColor;

    [HarmonyPatch("LateUpdate")]
    [HarmonyPostfix]
    private static void DrawWholeMeter(PlayerControllerB __instance)
    {
        // Only the bar of the player's own controller.
        if (!__instance.IsOwner || !__instance.isPlayerControlled) return;

        // This is stamped on every frame the meter stays below empty, so the rest counts from the
        // last such frame.
        if (__instance.sprintMeter < StaminaRules.VanillaEmpty) emptyAt = UnityEngine.Time.time;

        var ui = __instance.sprintMeterUI;
        var defaultColor = normalColor ??= ui.color;

        // When disabled, only the color is restored and the fill is left to the game.
        if (!StaminaState.Active.Enabled)
        {
            ui.color = defaultColor;
            return;
        }

        ui.fillAmount = StaminaRules.HudFill(__instance.sprintMeter);

        // The bar turns red during the forced pause as well.
        ui.color = __instance.isExhausted || StaminaRules.IsResting(StaminaState.Active, SecondsSinceEmpty)
            ? ExhaustedColor
            : defaultColor;
    }
}
