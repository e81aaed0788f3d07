// The stand-in game's typed commands (README.md's list); each prints what it did or what it reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using JLL.Components;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// Splits a typed line into a lowercase verb and the rest, and once the lobby is left it refuses
/// everything except wait and quit; otherwise it dispatches to small handlers that act on the
/// shared Scene's local player, terminal, radar and maps, then print what happened or what they
/// read.
/// </summary>
internal static class Commands
{
    private const string CoronerGuid = "com.elitemastereric.coroner";
    private static Scene Scene => StandInGame.Scene;
    private static PlayerControllerB Me => Scene.Local;

    private static void Say(string text) => Console.Out.WriteLine(text);

    public static void Execute(string line)
    {
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string verb = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1].Trim() : "";
        if (StandInGame.Left && verb is not ("wait" or "quit"))
        {
            Say("You are not in a lobby any more (left); only wait and quit work.");
            return;
        }
        switch (verb)
        {
            case "wait": Wait(rest); break;
            case "status": Status(); break;
            case "players": Players(); break;
            case "leave": Leave(); break;
            case "quit": Quit(); break;
            case "sprint" when rest is "on" or "off":
                StandInInput.SprintHeld = rest == "on";
                Say(rest == "on" ? "You hold the sprint key." : "You let go of the sprint key.");
                break;
            case "jump": Jump(); break;
            case "land": Land(); break;
            case "nests": RoundManager.Instance.PredictAllOutsideEnemies(); break;
            case "takeoff": Scene.Round.ShipLeave(); break;
            case "navmesh": NavMesh(); break;
            case "terminal": Type(rest); break;
            case "grab" when rest == "map": Grab(); break;
            case "use": Held()?.UseItemOnClient(true); Report("use"); break;
            case "q": Held()?.ItemInteractLeftRightOnClient(false); break;
            case "e": Held()?.ItemInteractLeftRightOnClient(true); break;
            case "pocket": Pocket(); break;
            case "goto" when rest is "ship" or "inside" or "outside": Goto(rest); break;
            case "radar": Radar(); break;
            case "map": Maps(); break;
            case "die": Die(rest); break;
            case "revive": Revive(); break;
            case "talk" when rest is "on" or "off":
                Scene.Comms.StandInSpeaking = rest == "on";
                Say(rest == "on" ? "You talk into the microphone." : "You stop talking.");
                break;
            case "look" when rest is "monitor" or "away": Look(rest == "monitor"); break;
            case "key" when rest is "up" or "down" or "left" or "right": Key(rest); break;
            case "monitor" when rest.Length > 0: SaveMonitor(rest); break;
            case "tip": Say($"Cursor tip: \"{Me.cursorTip.text}\""); break;
            case "fired": GameNetworkManager.Instance.ResetSavedGameValues(); Say("The crew is fired."); break;
            case "delete" when rest.StartsWith("save "): ES3.DeleteFile(rest.Substring(5).Trim()); break;
            default: Say($"Unknown command: {line} (README.md lists the commands)."); break;
        }
    }

    private static void Wait(string seconds)
    {
        float s = float.Parse(seconds, CultureInfo.InvariantCulture);
        for (int i = 0, frames = (int)Math.Round(s * 60); i < frames; i++) StandInGame.PacedFrame();
        Say($"Waited {s:0.##} s.");
    }

    private static string Area(PlayerControllerB p) => p.isInsideFactory ? "inside" : p.isInHangarShipRoom ? "ship" : "outside";
    private static string YesNo(bool value) => value ? "yes" : "no";

    private static string ItemText(GrabbableObject item) => item == null ? "nothing" :
        $"{item.itemProperties.itemName} ({(item.isPocketed ? "pocketed, " : "")}{(item.isBeingUsed ? "on" : "off")}, battery {item.insertedBattery.charge * 100:0}%)";

    private static void Status()
    {
        var bar = Me.sprintMeterUI;
        Say($"Status: stamina {Me.sprintMeter:0.000}, bar fill {bar.fillAmount:0.000} colour {bar.color}, exhausted {YesNo(Me.isExhausted)}, " +
            $"sprinting {YesNo(Me.isSprinting)}, dead {YesNo(Me.isPlayerDead)}, area {Area(Me)}, held {ItemText(Me.currentlyHeldObjectServer)}");
    }

    private static void Players()
    {
        foreach (var p in Scene.Players)
        {
            bool connected = NetworkManager.Singleton.ConnectedClientsIds.Contains(p.playerClientId);
            Say($"Player {p.playerClientId}: {p.playerUsername}{(p == Me ? " (you)" : "")}, {(connected ? "connected" : "not connected")}, " +
                $"{(p.isPlayerControlled ? "controlled" : "not controlled")}, {(p.isPlayerDead ? $"dead ({p.causeOfDeath})" : "alive")}, " +
                $"{Area(p)} {p.transform.position}, holding {ItemText(p.currentlyHeldObjectServer)}");
        }
    }

    private static void Jump()
    {
        float before = Me.sprintMeter;
        bool jumps = Me.StandInCanJump;
        typeof(PlayerControllerB).GetMethod("Jump_performed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Me, null);
        Say(jumps ? $"You jump: stamina {before:0.000} -> {Me.sprintMeter:0.000}." : $"You cannot jump now (stamina {before:0.000}, exhausted {YesNo(Me.isExhausted)}, dead {YesNo(Me.isPlayerDead)}).");
    }

    private static void Land()
    {
        Say($"The ship lands on {Scene.Round.currentLevel.PlanetName}.");
        RoundManager.Instance.SpawnOutsideHazards();
        if (Chainloader.PluginInfos.ContainsKey("JacobG5.JLL")) Object.FindObjectOfType<JRandomPropPlacer>().SpawnProps();
    }

    private static void NavMesh()
    {
        foreach (var surface in Object.FindObjectsOfType<NavMeshSurface>())
            Say($"Navmesh {surface.name}: data #{(surface.navMeshData != null ? surface.navMeshData.StandInSerial : 0)}, builds {surface.StandInBuilds}, pending {surface.StandInPending}");
        Say($"bakedNavMesh {RoundManager.Instance.bakedNavMesh}");
    }

    private static void Type(string text)
    {
        var terminal = Scene.Terminal;
        terminal.screenText.text += text;
        terminal.textAdded = text.Length;
        var shown = terminal.LoadNewNode(terminal.ParsePlayerSentence());
        Say("Terminal:\n  " + string.Join("\n  ", shown.Trim('\n').Split('\n')));
    }

    private static GrabbableObject Held()
    {
        var item = Me.currentlyHeldObjectServer;
        if (item == null || item.isPocketed) Say(item == null ? "You hold nothing." : "The item is in your pocket.");
        return item == null || item.isPocketed ? null : item;
    }

    private static void Report(string what)
    {
        if (Me.currentlyHeldObjectServer is { isPocketed: false } item) Say($"You {what} {ItemText(item)}.");
    }

    private static void Grab()
    {
        var map = Scene.Maps[Me.playerClientId];
        if (Me.isPlayerDead || map.playerHeldBy != null)
        {
            Say(Me.isPlayerDead ? "Dead players cannot grab." : map.playerHeldBy == Me ? "You already hold the map." : $"The map is held by {map.playerHeldBy.playerUsername}.");
            return;
        }
        map.playerHeldBy = Me;
        Me.currentlyHeldObjectServer = map;
        Me.carryWeight += map.itemProperties.weight - 1f;
        map.EquipItem();
        Report("grab");
    }

    private static void Pocket()
    {
        var item = Me.currentlyHeldObjectServer;
        if (item == null) { Say("You hold nothing."); return; }
        if (item.isPocketed) item.EquipItem(); else item.PocketItem();
        Say($"{(item.isPocketed ? "Pocketed" : "Took out")} {ItemText(item)}.");
    }

    private static void Goto(string area)
    {
        if (Me.isPlayerDead) { Say("Dead players cannot move."); return; }
        Me.transform.position = Scene.Spot(area, Me.playerClientId);
        Me.isInHangarShipRoom = area == "ship";
        Me.isInsideFactory = area == "inside";
        Say($"You are {(area == "ship" ? "in the ship" : area)} at {Me.transform.position}.");
    }

    private static void Radar()
    {
        var targets = Scene.Radar.radarTargets;
        for (int i = 0; i < targets.Count; i++)
        {
            var p = targets[i].transform.GetComponent<PlayerControllerB>();
            Say($"Radar {i}: {targets[i].name}, " + (targets[i].isNonPlayer ? "non-player" :
                $"{(p.isPlayerControlled ? "controlled" : "not controlled")}, {(p.isPlayerDead ? "dead" : "alive")}{(p.redirectToEnemy != null ? ", redirected" : "")}"));
        }
    }

    private static void Maps()
    {
        var cameras = Object.FindObjectsOfType<Camera>();
        foreach (var map in Scene.Maps)
        {
            var owner = Scene.Players[map.OwnerClientId];
            string line = $"Map {map.OwnerClientId} of {owner.playerUsername}: holder {(map.playerHeldBy != null ? map.playerHeldBy.playerUsername : "none")}, " +
                          $"{(map.isBeingUsed ? "on" : "off")}{(map.isPocketed ? " (pocketed)" : "")}, battery {map.insertedBattery.charge * 100:0}%, ";
            // Its screen camera renders into the texture on the map's MapScreen material.
            var screen = map.mainObjectRenderer.sharedMaterials.FirstOrDefault(m => m != null && m.name.StartsWith("MapScreen"));
            var camera = cameras.FirstOrDefault(c => c != Scene.Radar.mapCamera && screen?.mainTexture != null && c.targetTexture == screen.mainTexture);
            Say(camera == null ? line + "no screen camera" :
                line + $"camera {camera.transform.position} near {camera.nearClipPlane:0.##} far {camera.farClipPlane:0.##}, " +
                       $"target {Under(camera)}, renders {Scene.Renders.GetValueOrDefault(camera)}");
        }
    }

    /// <summary>The radar target right below a camera (within half a unit sideways; a dead player's body counts).</summary>
    private static string Under(Camera camera)
    {
        var at = camera.transform.position;
        var (name, away) = Scene.Radar.radarTargets.Select(t =>
        {
            var p = t.transform.GetComponent<PlayerControllerB>() is { isPlayerDead: true } dead && dead.deadBody.gameObject.activeSelf
                ? dead.deadBody.transform.position : t.transform.position;
            return (t.name, MathF.Sqrt((p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z)));
        }).MinBy(t => t.Item2);
        return away < 0.5f ? name : "none";
    }

    private static void Die(string cause)
    {
        if (Me.isPlayerDead) { Say("You are already dead."); return; }
        var parsed = Enum.TryParse(cause, true, out CauseOfDeath known) && Enum.IsDefined(known) ? known : CauseOfDeath.Unknown;
        if (Chainloader.PluginInfos.ContainsKey(CoronerGuid)) SetCoronerCause(cause.Length > 0 ? cause : null);
        Me.KillPlayer(Vector3.zero, true, parsed);
        Say($"You died: {parsed}{(cause.Length > 0 ? $" ({cause})" : "")} at {Me.placeOfDeath}.");
    }

    // Kept apart so that Coroner's types are touched only when it counts as loaded.
    private static void SetCoronerCause(string cause) =>
        Coroner.API.SetCauseOfDeath(Me, cause == null ? null : new Coroner.AdvancedCauseOfDeath(cause));

    private static void Revive()
    {
        if (!Me.isPlayerDead) { Say("You are alive."); return; }
        Me.SetDead(false, CauseOfDeath.Unknown, Me.placeOfDeath);
        Me.isPlayerControlled = true;
        Me.sprintMeter = 1f;
        Me.isExhausted = false;
        if (Chainloader.PluginInfos.ContainsKey(CoronerGuid)) SetCoronerCause(null);
        Goto("ship");
        Say("You are alive again.");
    }

    private static void Look(bool atMonitor)
    {
        var eyes = Me.gameplayCamera.transform;
        var toScreen = Scene.Radar.mesh.transform.position - eyes.position;
        eyes.rotation = Quaternion.LookRotation(atMonitor ? toScreen : -toScreen);
        Say($"You look {(atMonitor ? "at" : "away from")} the ship monitor: {toScreen.magnitude:0.0} units away, {Vector3.Angle(eyes.forward, toScreen):0}° off.");
    }

    private static void Key(string key)
    {
        var k = Keyboard.current;
        (key switch { "up" => k.upArrowKey, "down" => k.downArrowKey, "left" => k.leftArrowKey, _ => k.rightArrowKey }).Press();
        Say($"You press the {key} arrow key.");
    }

    private static void SaveMonitor(string file)
    {
        var monitor = Scene.Radar;
        var texture = monitor.mesh.sharedMaterials[monitor.materialIndex].mainTexture;
        var picture = texture as Texture2D;
        if (texture is RenderTexture target)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            picture = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
            picture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            picture.Apply();
            RenderTexture.active = previous;
        }
        if (picture == null) { Say("The ship monitor shows nothing."); return; }
        File.WriteAllBytes(file, picture.EncodeToPNG());
        Say($"Saved the ship monitor's picture ({texture.GetType().Name} {picture.width}x{picture.height}) to {Path.GetFullPath(file)}.");
    }

    private static void Leave()
    {
        LeaveScene("You left the lobby.");
        StandInGame.Frames(1);
        NetworkManager.Singleton.Shutdown();
    }

    /// <summary>The ship scene goes at the end of the frame (StartOfRound's OnDestroy); also when the host is gone.</summary>
    internal static void LeaveScene(string message)
    {
        foreach (var root in Scene.Roots) Object.Destroy(root);
        StandInInput.SprintHeld = false;
        StandInGame.Left = true;
        Say(message);
    }

    private static void Quit()
    {
        Application.Quit();
        StandInGame.Quitting = true;
        Say("The game quits.");
    }
}
