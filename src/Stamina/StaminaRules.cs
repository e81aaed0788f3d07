using System;

namespace Multipla.Stamina;

// All of the stamina arithmetic without Unity or IL, so it can be checked
// without the game.
internal readonly record struct StaminaSettings(
    bool Enabled,
    float DurationMultiplier,
    float JumpCostMultiplier,
    float RestAfterEmptySeconds)
{
    // "Enabled" means the plugin changes stamina at all; Vanilla leaves the
    // game's own stamina.
    public static readonly StaminaSettings Vanilla = new(Enabled: false, 1f, 1f, 0f);
}

// The constants are the sprintMeter values the game has by default.
internal static class StaminaRules
{
    // The meter counts as empty below this.
    public const float VanillaEmpty = 0.1f;

    // The game's threshold to start a sprint.
    public const float VanillaStartThreshold = 0.3f;

    // The game's threshold to recover from exhaustion.
    public const float VanillaRecoverThreshold = 0.2f;

    public const float VanillaJumpCost = 0.08f;

    // From the vanilla HUD: the fill of an empty bar and of a full one.
    public const float HudEmptyFill = 0.29767f;
    /// <summary>
    /// HudFill maps the visible meter linearly between these two fills. A meter of 0.55 is 0.5
    /// visible and fills 0.29767 + 0.61333 × 0.5 ≈ 0.604 of the bar.
    /// </summary>
    public const float HudFullFill = 0.911f;

    /// <summary>
    /// Empty (0.1) maps to 0 and full maps to 1, so 0.55 gives 0.5.
    /// </summary>
    public static float ToVisible(float meter) => Clamp01((meter - VanillaEmpty) / (1f - VanillaEmpty));

    // Sprint can start from anything above empty, except while resting after
    // the meter ran out.
    public static float StartThreshold(StaminaSettings settings, float secondsSinceEmpty) =>
        !settings.Enabled ? VanillaStartThreshold
        : IsResting(settings, secondsSinceEmpty) ? float.PositiveInfinity
        : VanillaEmpty;

    // The configured pause after the meter ran out.
    public static bool IsResting(StaminaSettings settings, float secondsSinceEmpty) =>
        settings.Enabled && secondsSinceEmpty < settings.RestAfterEmptySeconds;

    /// <summary>
    /// When enabled, exhaustion ends as soon as the meter is above empty again, instead of at 0.2.
    /// </summary>
    public static float RecoverThreshold(StaminaSettings settings) =>
        settings.Enabled ? VanillaEmpty : VanillaRecoverThreshold;

    // Only the drain is stretched; refilling takes as long as in vanilla.
    public static float DrainTime(float sprintTime, StaminaSettings settings) =>
        !settings.Enabled ? sprintTime
        : sprintTime * settings.DurationMultiplier;

    /// <summary>
    /// With the default multiplier of 0.5 a jump costs 0.04 of the meter, and a multiplier of 0
    /// makes jumps free.
    /// </summary>
    public static float JumpCost(StaminaSettings settings) =>
        !settings.Enabled ? VanillaJumpCost
        : VanillaJumpCost * settings.JumpCostMultiplier;

    // The visible part of the meter mapped onto the vanilla bar's span.
    public static float HudFill(float meter) => HudEmptyFill + (HudFullFill - HudEmptyFill) * ToVisible(meter);

    /// <summary>
    /// This keeps a meter above 1 or below empty from drawing past either end of the bar.
    /// </summary>
    private static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));
}
