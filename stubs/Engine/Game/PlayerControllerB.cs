// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): one per player slot, owned by that
// slot's client. Only the owner reads input and runs its stamina: sprinting drains sprintMeter, resting refills it,
// a jump costs a little, an empty meter exhausts the player, and the HUD bar shows the meter.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public ulong playerClientId;
    public string playerUsername = "Player";
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public bool isInHangarShipRoom;
    public bool isInsideFactory;
    public bool inTerminalMenu;
    public bool isTypingChat;
    public CauseOfDeath causeOfDeath;
    public Vector3 placeOfDeath;
    public DeadBodyInfo deadBody;
    public EnemyAI redirectToEnemy;
    public Transform playerGlobalHead;
    public Camera gameplayCamera;
    public AudioListener activeAudioListener;
    public TextMeshProUGUI cursorTip;
    public Image sprintMeterUI;
    public QuickMenuManager quickMenuManager;
    public GrabbableObject currentlyHeldObjectServer;

    public float sprintMeter = 1f;
    public float sprintTime = 5f;
    public bool isSprinting;
    public bool isExhausted;
    public float carryWeight = 1f;

    private void Update()
    {
        if (!IsOwner) return;
        // Nothing is aimed at in the stand-in, so the tip is cleared every frame.
        cursorTip.text = "";
        if (!isPlayerControlled || isPlayerDead) return;

        bool sprintInput = StandInInput.SprintHeld;
        if (!isSprinting)
        {
            // A run starts only above 30% of the meter.
            if (sprintInput && !isExhausted && sprintMeter > 0.3f) isSprinting = true;
        }
        else if (!sprintInput || isExhausted)
        {
            isSprinting = false;
        }
    }

    private void LateUpdate()
    {
        if (!IsOwner || !isPlayerControlled || isPlayerDead) return;

        if (isSprinting)
        {
            // Carried weight drains the meter faster.
            if (carryWeight > 1f) sprintMeter -= Time.deltaTime / sprintTime * carryWeight;
            else sprintMeter -= Time.deltaTime / sprintTime;
        }
        else
        {
            sprintMeter += Time.deltaTime / (sprintTime + 4f);
        }
        sprintMeter = Mathf.Clamp(sprintMeter, 0f, 1f);

        // Below 0.1 the meter is empty: the player is exhausted until it is back above 0.2.
        if (sprintMeter < 0.1f)
        {
            isExhausted = true;
            isSprinting = false;
        }
        else if (isExhausted && sprintMeter > 0.2f)
        {
            isExhausted = false;
        }

        // The bar spans the whole meter, 0 to 1, the hidden part below empty included.
        sprintMeterUI.fillAmount = Mathf.Lerp(0.29767f, 0.911f, sprintMeter);
    }

    /// <summary>Stand-in: whether the game takes a jump now (its owner, controlled, alive, not exhausted).</summary>
    public bool StandInCanJump => IsOwner && isPlayerControlled && !isPlayerDead && !isExhausted;

    // The jump input's callback; the stand-in game invokes it by reflection.
    private void Jump_performed()
    {
        if (!StandInCanJump) return;
        sprintMeter = Mathf.Clamp(sprintMeter - 0.08f, 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectClientToPlayerObject()
    {
        GameNetworkManager.Instance.localPlayerController = this;
        StartOfRound.Instance.localPlayerController = this;
        Console.Out.WriteLine($"[Game] This client controls {playerUsername} (player object {NetworkObjectId}).");
    }

    /// <summary>Kills this (the local) player: the body lies where the player stood.</summary>
    public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
    {
        if (!IsOwner || isPlayerDead) return;
        DropAllHeldItems();
        isSprinting = false;
        SetDead(true, causeOfDeath, transform.position, spawnBody);
    }

    public void DropAllHeldItems()
    {
        if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.DiscardItem();
        currentlyHeldObjectServer = null;
        carryWeight = 1f;
    }

    /// <summary>Stand-in: the dead state as every client shows it (place, cause, body).</summary>
    public void SetDead(bool dead, CauseOfDeath cause, Vector3 place, bool spawnBody = true)
    {
        isPlayerDead = dead;
        if (dead) isPlayerControlled = false;
        causeOfDeath = dead ? cause : CauseOfDeath.Unknown;
        placeOfDeath = place;
        deadBody.transform.position = place;
        deadBody.gameObject.SetActive(dead && spawnBody);
    }
}
