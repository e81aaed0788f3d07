// Stand-in for the game's items: Item (the item asset), Battery, GrabbableObject (an item in the world that a player
// grabs, uses, pockets and switches left/right) and MapDevice (the Mapper, whose stock use prints a radar snapshot).
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public float weight = 1f;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public bool requiresBattery;
    public float batteryUsage = 60f;
    public bool itemIsTrigger;
    public bool holdButtonUse;
    public bool automaticallySetUsingPower;
    public bool syncUseFunction;
    public string[] toolTips = Array.Empty<string>();
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isPocketed;
    public bool isBeingUsed;
    public Battery insertedBattery;
    public MeshRenderer mainObjectRenderer;

    /// <summary>
    /// Empty here; the game's GrabbableObject.Start sets the item up, such as gathering its
    /// colliders.
    /// </summary>
    public virtual void Start() { }

    public virtual void Update()
    {
        // A held item goes where its holder goes.
        if (playerHeldBy != null) transform.position = playerHeldBy.transform.position + Vector3.up;
        if (!IsOwner || !isBeingUsed || !itemProperties.requiresBattery || insertedBattery == null) return;

        insertedBattery.charge -= Time.deltaTime / itemProperties.batteryUsage;
        if (insertedBattery.charge > 0f) return;
        insertedBattery.charge = 0f;
        insertedBattery.empty = true;
        isBeingUsed = false;
        Console.Out.WriteLine($"[Game] {itemProperties.itemName}: the battery is empty; switched off.");
    }

    /// <summary>The use button on the held item.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty))
        {
            Console.Out.WriteLine($"[Game] {itemProperties.itemName}: the battery is empty.");
            return;
        }
        if (itemProperties.automaticallySetUsingPower) isBeingUsed = !isBeingUsed;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void EquipItem()
    {
        isPocketed = false;
        EnableItemMeshes(true);
        if (IsOwner) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
        if (IsOwner) HUDManager.Instance.ClearControlTips();
    }

    public virtual void DiscardItem()
    {
        if (IsOwner && !isPocketed) HUDManager.Instance.ClearControlTips();
        playerHeldBy = null;
        isPocketed = false;
        EnableItemMeshes(true);
    }

    /// <summary>Q (left) and E (right) on the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInteractLeftRightOnClient(bool right)
    {
        Console.Out.WriteLine($"[Game] {itemProperties.itemName}: nothing happens on {(right ? "E (right)" : "Q (left)")}.");
    }

    public void EnableItemMeshes(bool enable)
    {
        if (mainObjectRenderer != null) mainObjectRenderer.enabled = enable;
    }
}

public class MapDevice : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
    }

    /// <summary>The stock Mapper: each use flashes one still snapshot of the radar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        var radar = StartOfRound.Instance.mapScreen;
        var holder = playerHeldBy != null ? playerHeldBy.playerUsername : "nobody";
        Console.Out.WriteLine($"[Game] Mapper (stock): one radar snapshot for {holder}, {radar.radarTargets.Count} targets on the radar.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
    }
}
