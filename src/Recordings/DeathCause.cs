/*
 * Gives a text cause of death for a player. Coroner is asked only when Chainloader lists it, and
 * the game's causeOfDeath is used when Coroner is absent or returns no cause.
 */
using BepInEx.Bootstrap;
using Coroner;
using GameNetcodeStuff;
using System.Runtime.CompilerServices;

namespace Multipla.Recordings;

// Coroner, when installed, names the cause of death more precisely than
// PlayerControllerB.causeOfDeath.

internal static class DeathCause
{
    public const string CoronerGuid = "com.elitemastereric.coroner";
    public static string Describe(PlayerControllerB player) =>
        Chainloader.PluginInfos.ContainsKey(CoronerGuid) ? FromCoroner(player) ?? player.causeOfDeath.ToString() : player.causeOfDeath.ToString();

    /// <summary>
    /// NoInlining keeps the Coroner types inside this method, so they are resolved only when it
    /// runs, and Describe calls it only once Coroner is loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? FromCoroner(PlayerControllerB player) =>
        API.GetCauseOfDeath(player) is { } cause ? API.StringifyCauseOfDeath(cause) : null;
}
