using System.Collections.Generic;
using Multipla.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Multipla.PortableMap;

/// <summary>
/// Sends the target a map's owner chose, so that the other players' copies of that map follow it.
/// A client's choice goes to the host, which follows it and relays it to the other clients.
/// </summary>
internal static class MapTargetSync
{
    private const string TargetMessage = "Multipla.MapTarget";

    /// <summary>First byte of the message; a message of another version is ignored.</summary>
    private const byte ProtocolVersion = 1;

    public static void Install()
    {
        NamedMessages.OnHost(TargetMessage, OnHost);
        NamedMessages.OnClient(TargetMessage, OnClient);
    }

    /// <summary>The target's NetworkObjectId; ulong.MaxValue for a target without one.</summary>
    public static ulong IdOf(Transform target) =>
        target.TryGetComponent<NetworkObject>(out var networkObject) ? networkObject.NetworkObjectId : ulong.MaxValue;

    public static void Send(MapDevice device, Transform target)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening) return;
        // The host's choice goes to every client, a client's to the host.
        SendTo(manager.IsServer ? NamedMessages.OtherClients() : new List<ulong> { NetworkManager.ServerClientId },
            device.NetworkObjectId, IdOf(target));
    }

    private static void SendTo(IReadOnlyList<ulong> clients, ulong mapId, ulong targetId)
    {
        if (clients.Count == 0) return;
        // 1 version + 2 ulongs: the map and its target.
        using var writer = new FastBufferWriter(1 + 8 + 8, Allocator.Temp);
        writer.WriteValueSafe(ProtocolVersion);
        writer.WriteValueSafe(mapId);
        writer.WriteValueSafe(targetId);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(TargetMessage, clients, writer);
    }

    private static void OnHost(ulong senderId, FastBufferReader reader)
    {
        if (!Read(reader, senderId, out var mapId, out var targetId)) return;
        Follow(mapId, targetId);
        SendTo(NamedMessages.OtherClients(senderId), mapId, targetId);
    }

    private static void OnClient(ulong senderId, FastBufferReader reader)
    {
        if (Read(reader, senderId, out var mapId, out var targetId)) Follow(mapId, targetId);
    }

    private static bool Read(FastBufferReader reader, ulong senderId, out ulong mapId, out ulong targetId)
    {
        mapId = targetId = 0;
        if (!NamedMessages.VersionMatches(reader, ProtocolVersion, "map target", senderId)) return false;
        reader.ReadValueSafe(out mapId);
        reader.ReadValueSafe(out targetId);
        return true;
    }

    /// <summary>A map without a screen, or one this player does not have, is left alone.</summary>
    private static void Follow(ulong mapId, ulong targetId)
    {
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(mapId, out var map)
            && map.TryGetComponent<PortableMapScreen>(out var screen))
        {
            screen.FollowTarget(targetId);
        }
    }
}
