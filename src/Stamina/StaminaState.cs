/*
 * Binds the stamina config entries, patches PlayerControllerB at startup only if enabled, and
 * keeps Active, the settings the patches read. Active starts as Vanilla, becomes Local after
 * Install, and is then replaced by the host's settings or reset to Local.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Multipla.Stamina;

internal static class StaminaState
{
    // Patched once at startup: disabled at startup leaves the game's own stamina
    // until the game is restarted.
    private static bool patched;
    /// <summary>
    /// Bound in Install. Local reads all four entries, so Local must not be used before Install.
    /// </summary>
    private static ConfigEntry<bool> enabled = null!;
    private static ConfigEntry<float> durationMultiplier = null!;
    private static ConfigEntry<float> jumpCostMultiplier = null!;
    private static ConfigEntry<float> restAfterEmptySeconds = null!;

    public static StaminaSettings Active { get; private set; } = StaminaSettings.Vanilla;

    /// <summary>
    /// Reads the entries on each call, so config edits show up here. Enabled also requires the
    /// patches, so turning it on after startup still yields false.
    /// </summary>
    public static StaminaSettings Local => new(
        patched && enabled.Value,
        durationMultiplier.Value,
        jumpCostMultiplier.Value,
        restAfterEmptySeconds.Value);

    public static void Install(ConfigFile config, Harmony harmony)
    {
        enabled = config.Bind("Stamina", "Enabled", true,
            "Pasek pokazuje całą staminę, bez ukrytego zapasu i bez progu startu biegu (poza krótką " +
            "przerwą po całkowitym wyczerpaniu, RestAfterEmptySeconds). " +
            "W grze wieloosobowej obowiązuje ustawienie hosta. Wyłączone przy starcie gry nie zmienia niczego " +
            "(np. gdy używasz innego moda do staminy).");
        // AcceptableValueRange makes BepInEx keep the value within 0.5 to 5; the other ranges
        // below work the same way.
        durationMultiplier = config.Bind("Stamina", "DurationMultiplier", 1.5f,
            new ConfigDescription(
                "Ile razy dłużej trwa pełny bieg niż w grze bez moda. " +
                "Odnawianie pełnego paska trwa tyle co w grze.",
                new AcceptableValueRange<float>(0.5f, 5f)));
        jumpCostMultiplier = config.Bind("Stamina", "JumpCostMultiplier", 0.5f,
            new ConfigDescription(
                "Koszt skoku względem gry bez moda: 0.5 to połowa, 0.67 to o 1/3 mniej.",
                new AcceptableValueRange<float>(0f, 2f)));
        restAfterEmptySeconds = config.Bind("Stamina", "RestAfterEmptySeconds", 1.5f,
            new ConfigDescription(
                "Po całkowitym zużyciu staminy bieg da się zacząć dopiero po tylu sekundach " +
                "(w grze bez moda trzeba czekać, aż wróci 30% paska). 0 to bez przerwy. " +
                "Obowiązuje ustawienie hosta.",
                new AcceptableValueRange<float>(0f, 5f)));

        // Read once, so flipping Enabled later changes Local but never adds or removes the
        // patches.
        patched = enabled.Value;
        if (patched)
        {
            harmony.PatchAll(typeof(StaminaPatches));
        }

        // Until the host's settings arrive through ApplyHostSettings, the session runs on the
        // local ones.
        Active = Local;
    }

    // The host's settings govern the session.
    public static void ApplyHostSettings(StaminaSettings settings) => Active = settings;

    // Back to the local settings.
    public static void ResetToLocal() => Active = Local;
}
