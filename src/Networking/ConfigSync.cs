/*
 * Keeps the host's stamina, JLL prop navmesh and portable map settings in force on every client of
 * a session. Install registers a host handler for requests and a client handler for settings, and
 * hooks the session events. A joining client reverts to its local values, then asks the host. The
 * host answers that client alone with a versioned settings message, which the client reads field
 * by field and applies.
 */
using Unity.Netcode;
using UnityEngine;

namespace Multipla.Networking;

/// <summary>
/// Sends the host's stamina, JLL-props and portable-map settings to joining clients.
/// <para>
/// A client asks for the settings once its own handlers exist; until the host's
/// settings arrive it runs its local ones.
/// </para>
/// </summary>
internal static class ConfigSync
{
    private const string RequestMessage = "Multipla.ConfigRequest";
    private const string SettingsMessage = "Multipla.ConfigSettings";

    /// <summary>
    /// First byte of every Multipla message. The host ignores requests of another
    /// version and a client ignores settings of another version.
    /// </summary>
    private const byte ProtocolVersion = 4;

    public static void Install()
    {
        NamedMessages.OnHost(RequestMessage, OnRequest);
        NamedMessages.OnClient(SettingsMessage, OnSettings);

        // Starting a host and leaving a session both revert to local values, so settings a
        // previous host sent do not outlive that session.
        NamedMessages.HostStarted += ResetToLocal;
        NamedMessages.JoinedAsClient += RequestFromHost;
        NamedMessages.Left += ResetToLocal;
    }

    private static void ResetToLocal()
    {
        Stamina.StaminaState.ResetToLocal();
        Performance.JllPropNavMesh.ResetToLocal();
        PortableMap.PortableMapState.ResetToLocal();
    }

    private static void RequestFromHost()
    {
        // Until the host's reply arrives, the client runs its own config rather than whatever a
        // previous host sent.
        ResetToLocal();

        using var writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ProtocolVersion);
        // The request carries only the version byte; the host needs nothing else to answer.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
            RequestMessage, NetworkManager.ServerClientId, writer);
    }

    private static void OnRequest(ulong clientId, FastBufferReader reader)
    {
        if (!NamedMessages.VersionMatches(reader, ProtocolVersion, "settings", clientId)) return;

        var stamina = Stamina.StaminaState.Active;
        var map = PortableMap.PortableMapState.Active;
        // Sized for the fields written below: version byte, bool, three four-byte floats, bool,
        // then price and battery seconds at four bytes each, 23 bytes in all.
        using var writer = new FastBufferWriter(1 + 1 + 3 * 4 + 1 + 4 + 4, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ProtocolVersion);
        writer.WriteValueSafe(stamina.Enabled);
        writer.WriteValueSafe(stamina.DurationMultiplier);
        writer.WriteValueSafe(stamina.JumpCostMultiplier);
        writer.WriteValueSafe(stamina.RestAfterEmptySeconds);
        writer.WriteValueSafe(Performance.JllPropNavMesh.Active);
        writer.WriteValueSafe(map.Price);
        writer.WriteValueSafe(map.BatterySeconds);
        // Only the requesting client receives the reply.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(SettingsMessage, clientId, writer);
    }

    private static void OnSettings(ulong senderId, FastBufferReader reader)
    {
        if (!NamedMessages.VersionMatches(reader, ProtocolVersion, "settings", senderId)) return;

        // Fields are read in exactly the order OnRequest writes them, so a layout change must be
        // made on both sides together.
        reader.ReadValueSafe(out bool enabled);
        reader.ReadValueSafe(out float multiplier);
        reader.ReadValueSafe(out float cost);
        reader.ReadValueSafe(out float rest);
        reader.ReadValueSafe(out bool propsAsync);
        reader.ReadValueSafe(out int price);
        reader.ReadValueSafe(out float batterySeconds);
        Stamina.StaminaState.ApplyHostSettings(new Stamina.StaminaSettings(enabled, multiplier, cost, rest));
        Performance.JllPropNavMesh.ApplyHostSetting(propsAsync);
        PortableMap.PortableMapState.ApplyHostSettings(new PortableMap.PortableMapSettings(price, batterySeconds));

        Plugin.Log.LogInfo($"Using host settings: stamina {Stamina.StaminaState.Active}, AsyncJllPropNavMesh {Performance.JllPropNavMesh.Active}, map {PortableMap.PortableMapState.Active}");
    }
}
