// Stand-in for the Coroner plugin's API: the precise cause of a player's death. The stand-in game sets the cause
// that `die CAUSE` gave (when Coroner counts as loaded); the plugin reads it back as text.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace Coroner;

public readonly struct AdvancedCauseOfDeath
{
    public AdvancedCauseOfDeath(string key) => Key = key;

    public string Key { get; }
}

public static class API
{
    private static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath> Causes = new();

    public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath? causeOfDeath)
    {
        if (causeOfDeath is { } cause) Causes[player] = cause;
        else Causes.Remove(player);
    }

    public static AdvancedCauseOfDeath? GetCauseOfDeath(PlayerControllerB player) =>
        Causes.TryGetValue(player, out var cause) ? cause : null;

    public static string StringifyCauseOfDeath(AdvancedCauseOfDeath? causeOfDeath) => causeOfDeath?.Key ?? "Unknown";
}
