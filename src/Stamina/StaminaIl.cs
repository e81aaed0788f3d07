/*
 * Holds the IL sequences the stamina transpilers look for in PlayerControllerB: the sprint start
 * threshold, the recover threshold, the sprintTime divisor and the jump cost. The constants come
 * from StaminaRules, so a change there changes what is matched.
 */
using HarmonyLib;
using Multipla.Il;

namespace Multipla.Stamina;

internal static class StaminaIl
{
    public static readonly IlPattern StartThreshold = new(
        "Update: start threshold 0.3",
        1,
        new IlStep("ldarg.0"),
        new IlStep("ldfld", "sprintMeter"),
        new IlStep("ldc.r4", Number: StaminaRules.VanillaStartThreshold));

    public static readonly IlPattern RecoverThreshold = new(
        "LateUpdate: recover threshold 0.2",
        1,
        new IlStep("ldarg.0"),
        new IlStep("ldfld", "sprintMeter"),
        new IlStep("ldc.r4", Number: StaminaRules.VanillaRecoverThreshold));

    /// <summary>
    /// Matches no constant, only a sprintTime load followed by a divide.
    /// </summary>
    public static readonly IlPattern DrainTime = new(
        "LateUpdate: drain by sprintTime",
        2,
        new IlStep("ldfld", "sprintTime"),
        new IlStep("div"));

    public static readonly IlPattern JumpCost = new(
        "Jump_performed: jump cost 0.08",
        1,
        new IlStep("ldfld", "sprintMeter"),
        new IlStep("ldc.r4", Number: StaminaRules.VanillaJumpCost),
        new IlStep("sub"));
}
