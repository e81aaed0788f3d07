/*
 * Adds the game's Mapper item to the terminal store and changes how a held map behaves, when the
 * config allows it. Install binds the config and, unless the feature is off or a plugin with
 * RestoreMapperGuid is loaded, applies this class's Harmony patches, hooks camera rendering and
 * target syncing, and reapplies the item settings whenever PortableMapState reports new active
 * settings. The StartOfRound Awake postfix finds the item and its buy and confirm terminal nodes,
 * appends the item to the buyable list and fills in a missing icon and sounds. It keeps the item
 * in a static field that the settings step reads. The MapDevice patches attach a
 * PortableMapScreen, skip the stock activation, send left and right input to target switching, and
 * switch the map off when it is pocketed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Multipla.PortableMap;

/// <summary>
/// Puts the game's Mapper item into the terminal shop and patches how the held map is used.
/// </summary>
[HarmonyPatch]
internal static class PortableMapPatches
{
    public const string RestoreMapperGuid = "butterystancakes.lethalcompany.restoremapper";

    /// <summary>The game's Mapper item.</summary>
    private const string ItemAssetName = "MapDevice";
    private const string SoundSourceItem = "ProFlashlight";
    private const string IconResource = "Multipla.MapperIcon.png";

    /// <summary>
    /// Set by AddToShop, and reset to null when the item or its terminal nodes are missing.
    /// ApplyItemSettings does nothing while it is null, so a settings change that arrives before
    /// StartOfRound.Awake is harmless and gets applied there instead.
    /// </summary>
    private static Item mapper;

    public static void Install(ConfigFile config, Harmony harmony)
    {
        // Bind must come first, because Enabled and Active read the config entries it creates.
        PortableMapState.Bind(config);
        if (!PortableMapState.Enabled)
        {
            Plugin.Log.LogInfo("The portable map is turned off in the config.");
            return;
        }
        // RestoreMapper changes the same Mapper item, so the two cannot run together.
        if (Chainloader.PluginInfos.ContainsKey(RestoreMapperGuid))
        {
            Plugin.Log.LogWarning("RestoreMapper is installed and changes the same Mapper item; the portable map stays off. Remove RestoreMapper to use it.");
            return;
        }

        // PatchAll runs only past both checks. With the feature off or the conflicting plugin
        // loaded, none of the patches below are applied and the Mapper keeps its stock behaviour.
        harmony.PatchAll(typeof(PortableMapPatches));
        PortableMapScreen.HookRendering();
        MapTargetSync.Install();
        // With this subscription, host settings pushed through ApplyHostSettings, or a return
        // through ResetToLocal, rewrite the price and battery life on the live item.
        PortableMapState.Changed += ApplyItemSettings;
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void AddToShop(StartOfRound __instance)
    {
        // FindObjectOfType returns the first active Terminal in the loaded scenes, so this postfix
        // relies on one existing when StartOfRound wakes.
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var items = __instance.allItemsList.itemsList;

        mapper = items.FirstOrDefault(i => i.name == ItemAssetName);
        // Walks from the Buy keyword to its Mapper noun, then to that node's Confirm option; both
        // nodes carry a buyItemIndex and are set together below.
        var buyNode = terminal.terminalNodes.allKeywords
            .FirstOrDefault(k => k.name == "Buy")
            ?.compatibleNouns
            .FirstOrDefault(n => n.noun != null && n.noun.name == "Mapper")
            ?.result;
        var confirm = buyNode?.terminalOptions.FirstOrDefault(n => n.noun != null && n.noun.name == "Confirm")?.result;

        if (mapper == null || buyNode == null || confirm == null)
        {
            Plugin.Log.LogError($"Mapper item or its terminal nodes not found (item {mapper != null}, buy {buyNode != null}, confirm {confirm != null}); the portable map is not in the shop.");
            mapper = null;
            return;
        }

        // Appending keeps the existing indices unchanged, and the Mapper takes Length - 1. For
        // example, a list of 12 items becomes 13 and the Mapper gets index 12. The Enabled config
        // text notes that the store sends these indices to the host, so every player must build
        // the same list.
        terminal.buyableItemsList = terminal.buyableItemsList.Append(mapper).ToArray();
        buyNode.buyItemIndex = confirm.buyItemIndex = terminal.buyableItemsList.Length - 1;

        // Fills in only what the asset lacks, so an icon or sounds it already has are kept.
        if (mapper.itemIcon == null)
        {
            mapper.itemIcon = LoadIcon();
        }
        if (mapper.grabSFX == null)
        {
            // Borrows the pickup, drop and pocket sounds from another item. If that item is
            // missing, Required logs a warning and the Mapper keeps no sounds, but setup still
            // goes on.
            var source = Required(items, SoundSourceItem);
            if (source != null)
            {
                mapper.grabSFX = source.grabSFX;
                mapper.dropSFX = source.dropSFX;
                mapper.pocketSFX = source.pocketSFX;
            }
        }

        // Applies the active settings here, since Changed may have fired before the item was
        // found.
        ApplyItemSettings();
    }

    /// <summary>
    /// Reads the embedded PNG into a texture and wraps it in a sprite covering the whole image with
    /// a centred pivot. LoadImage resizes the 2x2 texture to the image's real size. A missing
    /// resource or unreadable data throws out of AddToShop, so ApplyItemSettings is not reached
    /// there.
    /// </summary>
    private static Sprite LoadIcon()
    {
        using var resource = typeof(PortableMapPatches).Assembly.GetManifestResourceStream(IconResource)
            ?? throw new InvalidOperationException($"The mod lacks its resource {IconResource}.");
        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, buffer.ToArray()))
        {
            throw new InvalidDataException($"{IconResource} is not an image Unity can read.");
        }
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Looks an item up by asset name and returns null with a warning instead of throwing, so the
    /// caller decides what to skip.
    /// </summary>
    private static Item Required(System.Collections.Generic.IEnumerable<Item> items, string name)
    {
        var item = items.FirstOrDefault(i => i.name == name);
        if (item == null)
        {
            Plugin.Log.LogWarning($"Item {name} not found; the Mapper lacks what it borrows from it.");
        }
        return item;
    }

    /// <summary>
    /// Writes the active price and battery life onto the shared item asset. It also sets flags that
    /// make the item battery-powered, not held down to use, and synced in its use, which drives the
    /// isBeingUsed flag that PortableMapScreen reads.
    /// </summary>
    private static void ApplyItemSettings()
    {
        if (mapper == null) { return; }

        var settings = PortableMapState.Active;
        mapper.creditsWorth = settings.Price;
        mapper.requiresBattery = true;
        mapper.batteryUsage = settings.BatterySeconds;
        mapper.itemIsTrigger = false;
        mapper.holdButtonUse = false;
        mapper.automaticallySetUsingPower = true;
        mapper.syncUseFunction = true;

        // The tooltip lines name the right mouse button for on/off and Q/E for the target, which
        // matches SwitchTarget below.
        mapper.toolTips = new[] { "Włącz / wyłącz : [RMB]", "Cel: [Q/E]" };
    }

    [HarmonyPatch(typeof(MapDevice), "Start")]
    [HarmonyPostfix]
    private static void AttachScreen(MapDevice __instance)
    {
        // Runs for every MapDevice, so each map instance gets its own screen and camera.
        PortableMapScreen.Attach(__instance);
    }

    /// <summary>The stock activation of the map is skipped; the screen is run by PortableMapScreen.</summary>
    [HarmonyPatch(typeof(MapDevice), nameof(MapDevice.ItemActivate))]
    [HarmonyPrefix]
    private static bool SkipSnapshot()
    {
        // Returning false from a Harmony prefix skips the original ItemActivate, which leaves the
        // screen to follow isBeingUsed in LateUpdate.
        return false;
    }

    [HarmonyPatch(typeof(MapDevice), nameof(MapDevice.EquipItem))]
    [HarmonyPostfix]
    private static void ShowTarget(MapDevice __instance)
    {
        // Only the owner's HUD gets the target tip. The TryGetComponent check covers maps whose
        // screen could not attach.
        if (__instance.IsOwner && __instance.TryGetComponent<PortableMapScreen>(out var screen))
        {
            screen.ShowTargetTip();
        }
    }

    /// <summary>Left and right on the owner's map switch its target instead of running the native handler.</summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemInteractLeftRightOnClient))]
    [HarmonyPrefix]
    private static bool SwitchTarget(GrabbableObject __instance, bool right)
    {
        // Any other item, a map owned by someone else, or a map without a screen falls through to
        // the original handler by returning true.
        if (__instance is not MapDevice || !__instance.IsOwner || !__instance.TryGetComponent<PortableMapScreen>(out var screen))
        {
            return true;
        }
        // Right steps +1 and left steps -1 through the radar target list.
        screen.SwitchTarget(right ? 1 : -1);
        return false;
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.PocketItem))]
    [HarmonyPostfix]
    private static void TurnOffInPocket(GrabbableObject __instance)
    {
        // The patch is on GrabbableObject, so the type test limits it to maps. Clearing
        // isBeingUsed makes the screen's LateUpdate stop showing and blank the texture.
        if (__instance is MapDevice)
        {
            // A pocketed map is switched off.
            __instance.isBeingUsed = false;
        }
    }

}
