using HarmonyLib;
using Multipla.Il;

namespace Multipla.Stamina;

internal static class StaminaIl
{
    /// <summary>
    /// These constants must equal StaminaRules' vanilla values, so change both together.
    /// </summary>
    public static readonly IlPattern StartThreshold = new(
        "Update: start threshold 0.3",
        1,
        new IlStep("ldarg.0"),
        new IlStep("ldfld", "sprintMeter"),
        new IlStep("ldc.r4", Number: 0.3f));

    public static readonly IlPattern RecoverThreshold = new(
        "LateUpdate: recover threshold 0.2",
        1,
        new IlStep("ldarg.0"),
        new IlStep("ldfld", "sprintMeter"),
        new IlStep("ldc.r4", Number: 0.2f));

    /// <summary>
    /// This pattern has no constant: the drain is found by the sprintTime load that feeds a
    /// division.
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
        new IlStep("ldc.r4", Number: 0.08f),
        new IlStep("sub"));
}
