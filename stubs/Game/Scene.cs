// The stand-in game's ship scene: built inactive with its fields filled, then activated like a scene load (Awake).
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using GameNetcodeStuff;
using JLL.Components;
using TMPro;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Creates every root inactive through Root and fills in the items, terminal keywords, per-slot
/// players and maps, and the radar monitor; only then does it activate the roots in creation order,
/// so the ship's StartOfRound wakes last. A slot id is the same index into Players, Maps and the
/// radar targets, and the radar booster comes after the four players.
/// </summary>
internal sealed class Scene
{
    public const int Slots = 4;
    public readonly List<GameObject> Roots = new();
    public readonly PlayerControllerB[] Players = new PlayerControllerB[Slots];
    public readonly MapDevice[] Maps = new MapDevice[Slots];
    public readonly Dictionary<Camera, int> Renders = new();
    public PlayerControllerB Local;
    public StartOfRound Round;
    public Terminal Terminal;
    public ManualCameraRenderer Radar;
    public DissonanceComms Comms;

    /// <summary>Where a slot stands in each area: the area's spot plus a step per slot.</summary>
    public static Vector3 Spot(string area, ulong slot) => area switch
    {
        "inside" => new Vector3(20f, -150f, 30f),
        "outside" => new Vector3(60f, 0f, 40f),
        _ => Vector3.zero,
    } + new Vector3(1.5f * slot, 0f, 0f);

    public static Scene Build(Options options, ulong localId)
    {
        var scene = new Scene();
        RenderPipelineManager.beginCameraRendering += (_, camera) => scene.Renders[camera] = scene.Renders.GetValueOrDefault(camera) + 1;

        var session = scene.Root("GameNetworkManager").AddComponent<GameNetworkManager>();
        session.currentSaveFileName = options.Save;
        session.isHostingGame = options.Host;

        var systems = scene.Root("Systems");
        systems.AddComponent<HUDManager>().playerScreenTexture = Child(systems, "PlayerScreen").AddComponent<RawImage>();
        var quickMenu = Child(systems, "QuickMenu").AddComponent<QuickMenuManager>();

        // Item assets; the Mapper is in the game but not in the shop.
        var pro = Asset("ProFlashlight", "Pro-flashlight", 25);
        AudioClip Sound(string name) => AudioClip.Create("ProFlashlight" + name, 4800, 1, 48000, false);
        (pro.grabSFX, pro.dropSFX, pro.pocketSFX) = (Sound("Grab"), Sound("Drop"), Sound("Pocket"));
        var mapper = Asset("MapDevice", "Mapper", 150);
        mapper.weight = 1.04f;
        mapper.requiresBattery = true;
        mapper.toolTips = new[] { "Snapshot : [RMB]" };
        var items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList.AddRange(new[] { pro, mapper });

        var terminalObject = scene.Root("Terminal");
        var terminal = scene.Terminal = terminalObject.AddComponent<Terminal>();
        terminal.screenText = Child(terminalObject, "ScreenText").AddComponent<TMP_InputField>();
        terminal.buyableItemsList = new[] { pro };
        terminal.terminalNodes = Keywords();

        var outside = scene.Root("OutsideAINode");
        outside.tag = "OutsideAINode";
        Baked(outside.AddComponent<NavMeshSurface>());
        scene.Root("TerrainContourMap").tag = "TerrainContourMap";
        scene.Root("RoundManager").AddComponent<RoundManager>();
        if (options.Plugins.Contains("JacobG5.JLL"))
        {
            var props = scene.Root("JLL props");
            var placer = props.AddComponent<JRandomPropPlacer>();
            placer.navMeshSurface = Baked(Child(props, "CustomNavMesh").AddComponent<NavMeshSurface>());
        }

        var players = scene.Root("Players");
        var things = scene.Root("Items");
        for (ulong id = 0; id < Slots; id++)
        {
            bool local = id == localId;
            var body = Child(players, $"Player ({id})", Spot("ship", id));
            body.AddComponent<NetworkObject>().Spawn(1000 + id, id);
            var player = scene.Players[id] = body.AddComponent<PlayerControllerB>();
            player.playerClientId = id;
            player.playerUsername = local && options.Name != null ? options.Name : $"Player #{id}";
            player.isInHangarShipRoom = true;
            player.isPlayerControlled = local;
            player.playerGlobalHead = Child(body, "PlayerHead", new Vector3(0f, 2.3f, 0f)).transform;
            var eyes = Child(body, "GameplayCamera", new Vector3(0f, 2.3f, 0f));
            player.gameplayCamera = eyes.AddComponent<Camera>();
            player.activeAudioListener = eyes.AddComponent<AudioListener>();
            player.gameplayCamera.enabled = player.activeAudioListener.enabled = local;
            player.cursorTip = Child(body, "CursorTip").AddComponent<TextMeshProUGUI>();
            player.sprintMeterUI = Child(body, "SprintMeter").AddComponent<Image>();
            player.sprintMeterUI.color = new Color(0.93f, 0.57f, 0.16f);
            player.sprintMeterUI.fillAmount = 0.911f;
            player.quickMenuManager = quickMenu;
            var corpse = Child(players, $"Body of player {id}");
            player.deadBody = corpse.AddComponent<DeadBodyInfo>();
            corpse.SetActive(false);

            var device = Child(things, $"Mapper ({id})", Spot("ship", id) + new Vector3(0f, 1f, 0.5f));
            device.AddComponent<NetworkObject>().Spawn(2000 + id, id);
            var map = scene.Maps[id] = device.AddComponent<MapDevice>();
            map.itemProperties = mapper;
            map.insertedBattery = new Battery(false, 1f);
            map.mainObjectRenderer = Child(device, "MapperBody").AddComponent<MeshRenderer>();
            map.mainObjectRenderer.sharedMaterials = new[] { new Material("MapperCase"), new Material("MapScreen") };
        }
        scene.Local = scene.Players[localId];
        var booster = Child(things, "Radar booster", new Vector3(30f, 0f, 20f));
        booster.AddComponent<NetworkObject>().Spawn(3000, NetworkManager.ServerClientId);

        var ship = scene.Root("Ship");
        var round = scene.Round = ship.AddComponent<StartOfRound>();
        round.allItemsList = items;
        round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        round.currentLevel.PlanetName = "Stand-in Moon";
        round.voiceChatModule = scene.Comms = Child(ship, "VoiceChat").AddComponent<DissonanceComms>();
        scene.Comms.LocalPlayerName = scene.Local.playerUsername;

        var monitor = Child(ship, "ShipMonitor", new Vector3(0f, 2.5f, -5f));
        var radar = scene.Radar = round.mapScreen = monitor.AddComponent<ManualCameraRenderer>();
        var cameraObject = Child(ship, "MapCamera", new Vector3(0f, 3.636f, 0f));
        cameraObject.tag = "MapCamera";
        radar.mapCamera = cameraObject.AddComponent<Camera>();
        radar.mapCamera.targetTexture = new RenderTexture(1024, 768, 24, RenderTextureFormat.ARGB32);
        Child(cameraObject, "MapLight").AddComponent<Light>();
        var transition = Child(cameraObject, "MapTransition");
        transition.AddComponent<Animator>();
        transition.AddComponent<MeshRenderer>();
        radar.mesh = Child(monitor, "MonitorMesh").AddComponent<MeshRenderer>();
        radar.onScreenMat = new Material("MapScreenOn") { mainTexture = radar.mapCamera.targetTexture };
        radar.mesh.sharedMaterials = new[] { new Material("MonitorFrame"), radar.onScreenMat };
        radar.materialIndex = 1;
        radar.radarTargets = scene.Players.Select(p => new TransformAndName(p.transform, p.playerUsername))
            .Append(new TransformAndName(booster.transform, "Radar booster", true)).ToList();
        radar.lineFromRadarTargetToExit = Child(ship, "LineToExit").AddComponent<LineRenderer>();
        radar.targetTransformIndex = (int)localId;

        // The scene loads: every root wakes, the ship last (its Awake finds the terminal and the items).
        foreach (var root in scene.Roots) root.SetActive(true);
        return scene;
    }

    private GameObject Root(string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Roots.Add(root);
        return root;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position = default)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    private static NavMeshSurface Baked(NavMeshSurface surface)
    {
        surface.navMeshData = new NavMeshData(surface.agentTypeID) { name = surface.name };
        surface.AddData();
        return surface;
    }

    private static Item Asset(string asset, string itemName, int price)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = asset;
        item.itemName = itemName;
        item.creditsWorth = price;
        return item;
    }

    // "buy NOUN" asks, "confirm" buys, "deny" cancels; the Mapper's buy node points at no shop item.
    private static TerminalNodesList Keywords()
    {
        var confirm = Word("Confirm", "confirm");
        var deny = Word("Deny", "deny");
        var denied = Node("\nThe order is cancelled.\n\n");
        var buy = Word("Buy", "buy", true);
        var nouns = new[] { ("ProFlashlight", "pro-flashlight", 0), ("Mapper", "mapper", -1) }
            .Select(n =>
            {
                var ask = Node("\nYou want to order [item] for $[cost].\nPlease CONFIRM or DENY.\n\n", n.Item3);
                var bought = Node("\nOrdered [item]. Your balance is $[credits].\nIt comes down with the next drop.\n\n", n.Item3);
                ask.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = bought }, new CompatibleNoun { noun = deny, result = denied } };
                return new CompatibleNoun { noun = Word(n.Item1, n.Item2), result = ask };
            }).ToArray();
        buy.compatibleNouns = nouns;
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        list.allKeywords = new[] { buy, confirm, deny }.Concat(nouns.Select(n => n.noun)).ToArray();
        list.specialNodes.Add(Node("\nThe terminal does not understand that.\n\n"));
        return list;
    }

    private static TerminalKeyword Word(string asset, string word, bool verb = false)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = asset;
        keyword.word = word;
        keyword.isVerb = verb;
        return keyword;
    }

    private static TerminalNode Node(string text, int buyItemIndex = -1)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        node.buyItemIndex = buyItemIndex;
        return node;
    }
}
