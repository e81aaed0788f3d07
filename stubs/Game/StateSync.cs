// The stand-in game's own replication: each owner's player and map state goes to the other processes about ten times
// a second as the named message "StandIn.State" (clients send to the host, the host relays to the other clients).
// Connected clients' slots are controlled, the others not.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// On every frame, AfterFrame sets each slot's control from the connected client ids, and on every
/// sixth frame it packs the local player and its map into a State with the username. Receive drops
/// slot ids that are out of range, and on the host also those that differ from the sender. The host
/// relays each message to the other clients, and Apply then copies the state onto that slot, never
/// onto the local player.
/// </summary>
internal static class StateSync
{
    public const string Message = "StandIn.State";
    private static readonly bool[] Connected = new bool[Scene.Slots];

    [Flags]
    private enum Flags : byte { Ship = 1, Inside = 2, Dead = 4, Held = 8, Pocketed = 16, On = 32 }

    private struct State
    {
        public ulong Id;
        public Vector3 Position, PlaceOfDeath;
        public Flags Flags;
        public int Cause;
        public float Battery;
    }

    public static void AfterFrame()
    {
        var network = NetworkManager.Singleton;
        var scene = StandInGame.Scene;
        if (StandInGame.Left || network == null || !network.IsListening) return;
        UpdateControlled(network, scene);
        if (Time.frameCount % 6 == 0) Send(network, Capture(scene.Local, scene.Maps[scene.Local.playerClientId]), scene.Local.playerUsername, network.LocalClientId);
    }

    public static void Receive(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out State state);
        reader.ReadValueSafe(out string name);
        var network = NetworkManager.Singleton;
        if (state.Id >= Scene.Slots || (network.IsServer && state.Id != sender)) return;
        if (network.IsServer) Send(network, state, name, sender);
        Apply(StandInGame.Scene, state, name);
    }

    private static void Send(NetworkManager network, State state, string name, ulong except)
    {
        using var writer = new FastBufferWriter(256, Allocator.Temp);
        writer.WriteValueSafe(in state);
        writer.WriteValueSafe(name);
        if (!network.IsServer)
        {
            network.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, writer);
            return;
        }
        var others = network.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != except).ToList();
        if (others.Count > 0) network.CustomMessagingManager.SendNamedMessage(Message, others, writer);
    }

    private static State Capture(PlayerControllerB player, MapDevice map) => new()
    {
        Id = player.playerClientId,
        Position = player.transform.position,
        PlaceOfDeath = player.placeOfDeath,
        Cause = (int)player.causeOfDeath,
        Battery = map.insertedBattery.charge,
        Flags = (player.isInHangarShipRoom ? Flags.Ship : 0) | (player.isInsideFactory ? Flags.Inside : 0)
            | (player.isPlayerDead ? Flags.Dead : 0) | (map.playerHeldBy == player ? Flags.Held : 0)
            | (map.isPocketed ? Flags.Pocketed : 0) | (map.isBeingUsed ? Flags.On : 0),
    };

    private static void Apply(Scene scene, State state, string name)
    {
        var player = scene.Players[state.Id];
        var map = scene.Maps[state.Id];
        if (player == scene.Local) return;

        if (player.playerUsername != name)
        {
            player.playerUsername = name;
            scene.Radar.radarTargets[(int)state.Id].name = name;
        }
        player.transform.position = state.Position;
        player.isInHangarShipRoom = state.Flags.HasFlag(Flags.Ship);
        player.isInsideFactory = state.Flags.HasFlag(Flags.Inside);
        bool dead = state.Flags.HasFlag(Flags.Dead);
        if (dead != player.isPlayerDead)
        {
            player.SetDead(dead, (CauseOfDeath)state.Cause, state.PlaceOfDeath);
            Console.Out.WriteLine(dead ? $"[Game] {name} died ({(CauseOfDeath)state.Cause})." : $"[Game] {name} is alive again.");
        }

        bool held = state.Flags.HasFlag(Flags.Held), pocketed = state.Flags.HasFlag(Flags.Pocketed);
        if (!held && map.playerHeldBy == player) player.DropAllHeldItems();
        if (held && (map.playerHeldBy != player || pocketed != map.isPocketed))
        {
            (map.playerHeldBy, player.currentlyHeldObjectServer) = (player, map);
            if (pocketed) map.PocketItem(); else map.EquipItem();
        }
        map.isBeingUsed = state.Flags.HasFlag(Flags.On);
        map.insertedBattery.charge = state.Battery;
        map.insertedBattery.empty = state.Battery <= 0f;
    }

    private static void UpdateControlled(NetworkManager network, Scene scene)
    {
        for (ulong id = 0; id < Scene.Slots; id++)
        {
            var player = scene.Players[id];
            bool connected = network.ConnectedClientsIds.Contains(id);
            if (connected != Connected[id] && player != scene.Local)
            {
                Console.Out.WriteLine($"[Game] Player slot {id} {(connected ? "joined" : "left")} ({player.playerUsername}).");
                if (!connected)
                {
                    player.DropAllHeldItems();
                    player.SetDead(false, CauseOfDeath.Unknown, player.transform.position);
                }
            }
            Connected[id] = connected;
            player.isPlayerControlled = connected && !player.isPlayerDead;
        }
    }
}
