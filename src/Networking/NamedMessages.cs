using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Multipla.Networking;

/// <summary>
/// Small wrapper around Netcode's <see cref="CustomMessagingManager"/>.
/// <para>
/// Messages are registered when the session starts and unregistered when it ends, so
/// rejoining a lobby does not register the same name twice.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class NamedMessages
{
    /// <summary>Fires on the host once its message handlers exist.</summary>
    public static event System.Action HostStarted;

    /// <summary>Fires on a connecting (non-hosting) client once its handlers exist.</summary>
    public static event System.Action JoinedAsClient;

    /// <summary>Fires on this client just before its handlers are removed.</summary>
    public static event System.Action Left;

    /// <summary>
    /// Filled once at install and registered again for each session.
    /// </summary>
    private static readonly List<(string Name, CustomMessagingManager.HandleNamedMessageDelegate Handler)> HostHandlers = new();
    private static readonly List<(string Name, CustomMessagingManager.HandleNamedMessageDelegate Handler)> ClientHandlers = new();

    public static void OnHost(string name, CustomMessagingManager.HandleNamedMessageDelegate handler) =>
        HostHandlers.Add((name, handler));

    public static void OnClient(string name, CustomMessagingManager.HandleNamedMessageDelegate handler) =>
        ClientHandlers.Add((name, handler));

    /// <summary>Everyone connected except the host and the excluded client.</summary>
    public static System.Collections.Generic.List<ulong> OtherClients(ulong except = NetworkManager.ServerClientId)
    {
        // With the default argument only the host is excluded.
        return NetworkManager.Singleton.ConnectedClientsIds
            .Where(id => id != NetworkManager.ServerClientId && id != except)
            .ToList();
    }

    /// <summary>
    /// Reads the version byte every message opens with and logs a mismatch; the
    /// caller then ignores the message.
    /// </summary>
    public static bool VersionMatches(FastBufferReader reader, byte expected, string protocol, ulong senderId)
    {
        // Advances the reader past the version, so the caller reads the payload next.
        reader.ReadValueSafe(out byte version);
        if (version == expected) return true;
        Plugin.Log.LogWarning($"Player {senderId} uses {protocol} protocol {version}, this player uses {expected}. Update the mod on both sides; until then this message is ignored.");
        return false;
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void RegisterHost()
    {
        var manager = NetworkManager.Singleton;
        // Host handlers and HostStarted exist only on the server.
        if (!manager.IsServer) return;
        foreach (var (name, handler) in HostHandlers) manager.CustomMessagingManager.RegisterNamedMessageHandler(name, handler);
        HostStarted?.Invoke();
    }

    /// <summary>
    /// The host also passes through here but is skipped. Clients register once their player object
    /// connects.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
    [HarmonyPostfix]
    private static void RegisterClient()
    {
        var manager = NetworkManager.Singleton;
        if (manager.IsServer) return;
        foreach (var (name, handler) in ClientHandlers) manager.CustomMessagingManager.RegisterNamedMessageHandler(name, handler);
        // Fired after registration, so the settings reply already has a handler when it arrives.
        JoinedAsClient?.Invoke();
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPostfix]
    private static void Unregister()
    {
        // Fired before the null check, so settings reset even when the manager is already gone.
        Left?.Invoke();

        var manager = NetworkManager.Singleton;
        if (manager == null || manager.CustomMessagingManager == null) return;
        // Both lists are unregistered regardless of which role registered them.
        foreach (var (name, _) in HostHandlers) manager.CustomMessagingManager.UnregisterNamedMessageHandler(name);
        foreach (var (name, _) in ClientHandlers) manager.CustomMessagingManager.UnregisterNamedMessageHandler(name);
    }
}
