/*
 * Gives each held map its own copy of the ship's radar camera, which renders into a private
 * RenderTexture placed on the device's screen material. Attach builds the camera and texture when
 * a MapDevice starts. LateUpdate decides each frame whether the map is shown, throttles renders to
 * the configured rate, and enables the camera for one render after TryAimAtTarget places it over
 * the current target. The contour map and the exit line belong to the ship's radar, so the static
 * render hooks swap in this map's values just before its camera renders and put the old ones back
 * right after. The copied light and transition renderer are switched on only for that render.
 * Target changes made by the owner are sent through MapTargetSync, and other clients follow them
 * through FollowTarget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Multipla.PortableMap;

/// <summary>
/// The held map's own screen: a copy of the ship's radar camera that renders the map's target
/// into the screen material of the device.
/// </summary>
internal sealed class PortableMapScreen : MonoBehaviour
{
    private const string ScreenMaterialPrefix = "MapScreen";
    private const string TransitionTrigger = "Transition";

    /// <summary>
    /// Screens by their camera. While one of them renders, the radar state it shares with the ship
    /// is set for that map, and it is put back once the camera has rendered.
    /// </summary>
    private static readonly Dictionary<Camera, PortableMapScreen> ByCamera = new();
    /// <summary>
    /// Holds the values saved for the one screen camera that is rendering now. It is set at the
    /// start and cleared at the end, so screen cameras must render one at a time without nesting.
    /// </summary>
    private static RenderOverrides? overrides;

    /// <summary>
    /// A snapshot of the shared radar state, taken before a screen render. Apply records the
    /// contour's active flag and height and the exit line's flag before changing them. Restore
    /// writes those values back and turns this screen's light and transition back off.
    /// </summary>
    private readonly struct RenderOverrides
    {
        private readonly PortableMapScreen screen;
        private readonly GameObject contour;
        private readonly bool contourWasActive;
        private readonly float contourWasAt;
        private readonly bool exitLineWasOff;

        private RenderOverrides(PortableMapScreen screen, GameObject contour)
        {
            this.screen = screen;
            this.contour = contour;
            // With no contour object these saved values are never used, since Restore checks for
            // null the same way.
            contourWasActive = contour != null && contour.activeSelf;
            contourWasAt = contour != null ? contour.transform.position.y : 0f;
            exitLineWasOff = PortableMapScreen.Radar.lineFromRadarTargetToExit.forceRenderingOff;
        }

        public static RenderOverrides Apply(PortableMapScreen screen)
        {
            var contour = PortableMapScreen.Radar.contourMap;
            var previous = new RenderOverrides(screen, contour);

            screen.mapLight.enabled = true;
            screen.transitionRenderer.forceRenderingOff = false;
            // The line from the radar target to the exit is hidden on every portable render,
            // whatever the ship's radar shows.
            PortableMapScreen.Radar.lineFromRadarTargetToExit.forceRenderingOff = true;
            if (contour != null)
            {
                contour.SetActive(screen.showsContour);
                // Moves only the height, so the contour sits below this map's target rather than
                // below the ship radar's target.
                SetHeight(contour.transform, screen.contourHeight);
            }
            return previous;
        }

        public void Restore()
        {
            screen.mapLight.enabled = false;
            screen.transitionRenderer.forceRenderingOff = true;
            PortableMapScreen.Radar.lineFromRadarTargetToExit.forceRenderingOff = exitLineWasOff;
            if (contour != null)
            {
                contour.SetActive(contourWasActive);
                SetHeight(contour.transform, contourWasAt);
            }
        }

        private static void SetHeight(Transform transform, float height)
        {
            var position = transform.position;
            transform.position = new Vector3(position.x, height, position.z);
        }
    }

    /// <summary>
    /// Finds the screen material by its name prefix on the renderer that GetComponentInChildren
    /// returns. Without that material the map gets no PortableMapScreen, which the patches check
    /// for with TryGetComponent.
    /// </summary>
    public static void Attach(MapDevice device)
    {
        var radar = StartOfRound.Instance.mapScreen;
        var body = device.GetComponentInChildren<MeshRenderer>();
        var materials = body?.materials;
        var source = materials?.FirstOrDefault(m => m.name.StartsWith(ScreenMaterialPrefix));
        if (source == null)
        {
            Plugin.Log.LogError("Mapper has no MapScreen material; its screen stays off.");
            return;
        }

        // The clone sits beside the ship's radar camera, and it is untagged so that tag lookups do
        // not return it.
        var cameraObject = Instantiate(radar.mapCamera.gameObject, radar.mapCamera.transform.parent);
        cameraObject.tag = "Untagged";

        var screen = device.gameObject.AddComponent<PortableMapScreen>();
        screen.device = device;
        screen.body = body;
        screen.materials = materials;
        screen.cam = cameraObject.GetComponent<Camera>();
        // Disabled at once, because LateUpdate enables it only on frames that should render and
        // sets it back to false at the start of the next.
        screen.cam.enabled = false;
        screen.mapLight = cameraObject.GetComponentInChildren<Light>();
        screen.mapLight.enabled = false;
        screen.transition = cameraObject.GetComponentInChildren<Animator>();
        screen.transitionRenderer = screen.transition.GetComponent<Renderer>();
        screen.transitionRenderer.forceRenderingOff = true;

        var template = radar.mapCamera.targetTexture;
        // Width comes from the config, and height keeps the ship texture's aspect ratio. For
        // example, a 1024x768 template with Width 512 gives 512 x round(512*768/1024) = 384.
        // Depth, format and filtering are copied from the template.
        screen.texture = new RenderTexture(PortableMapState.Width, Mathf.RoundToInt(PortableMapState.Width * (float)template.height / template.width), template.depth, template.format)
        {
            filterMode = template.filterMode
        };
        screen.cam.targetTexture = screen.texture;
        // Starts black, so the device shows nothing until its first render.
        screen.Clear();

        source.mainTexture = screen.texture;

        // Registering the camera lets the render hooks tell its renders apart from those of every
        // other camera.
        ByCamera[screen.cam] = screen;
    }

    /// <summary>
    /// Subscribed once from Install. Each hook runs for every camera the pipeline renders and acts
    /// only on cameras listed in ByCamera.
    /// </summary>
    public static void HookRendering()
    {
        RenderPipelineManager.beginCameraRendering += (_, camera) =>
        {
            if (ByCamera.TryGetValue(camera, out var screen))
            {
                overrides = RenderOverrides.Apply(screen);
            }
        };
        RenderPipelineManager.endCameraRendering += (_, camera) =>
        {
            // Restores only if Apply ran and the ending camera is a screen camera. Clearing
            // overrides stops a later end event from restoring twice.
            if (overrides is { } previous && ByCamera.ContainsKey(camera))
            {
                previous.Restore();
                overrides = null;
            }
        };
    }

    /// <summary>
    /// An index into the ship radar's radarTargets, with -1 for no target. It can go stale when
    /// that list changes, which TryAimAtTarget checks before each render.
    /// </summary>
    private int targetIndex = -1;

    private MapDevice device;
    private MeshRenderer body;
    private Material[] materials;
    private Camera cam;
    private RenderTexture texture;
    private Light mapLight;
    private Animator transition;
    private Renderer transitionRenderer;

    /// <summary>
    /// Time since the last render. TurnOn sets it to float.MaxValue, so the first frame after
    /// switching on renders at once.
    /// </summary>
    private float sinceRender;
    private bool showing;

    /// <summary>Where the target is; PortableMapRules decides it.</summary>
    private TargetLocation location;
    private bool showsContour;
    private float contourHeight;

    private static ManualCameraRenderer Radar => StartOfRound.Instance.mapScreen;

    private void LateUpdate()
    {
        // Cleared every frame, so the camera renders in this frame only when the checks below pass
        // and the end of the method enables it again.
        cam.enabled = false;

        var holder = device.playerHeldBy;
        var holderIsLocal = holder != null && holder == GameNetworkManager.Instance.localPlayerController;

        var wasShowing = showing;
        // A map shows while it is in use and held. A map held by another player shows only when
        // ShowOthers is on.
        showing = device.isBeingUsed && holder != null && (holderIsLocal || PortableMapState.ShowOthers);
        if (!showing)
        {
            if (wasShowing)
            {
                Clear();
                // Forgetting the target makes the next TurnOn start again from the holder.
                targetIndex = -1;
            }
            return;
        }
        if (!wasShowing)
        {
            TurnOn();
        }

        sinceRender += Time.deltaTime;
        // Skips the render when the interval has not passed, when another player's map is not on
        // screen, or when no valid target exists. At 15 fps the interval is 1/15 ≈ 0.067 s, so a
        // game at 60 fps renders the map about every fourth or fifth frame. sinceRender keeps
        // growing while renders are skipped, so a map that comes back into view renders at once.
        if (sinceRender < PortableMapRules.FrameInterval(PortableMapState.FramesPerSecond) || (!holderIsLocal && !body.isVisible) || !TryAimAtTarget())
        {
            return;
        }
        sinceRender = 0f;
        cam.enabled = true;
    }

    private void TurnOn()
    {
        sinceRender = float.MaxValue;

        // The owner always starts on the holder, and so does a non-owner with no target yet. A
        // non-owner that already follows a synced target keeps it and only plays the transition.
        if (device.IsOwner || targetIndex == -1)
        {
            // The first switch-on shows the holder's own position.
            var holder = device.playerHeldBy.transform;
            // FindIndex gives -1 when the holder is not in radarTargets. SetTarget then stores -1,
            // and TryAimAtTarget falls back to the first valid target.
            SetTarget(Radar.radarTargets.FindIndex(t => t?.transform == holder));
        }
        else
        {
            transition.SetTrigger(TransitionTrigger);
        }
    }

    public void SwitchTarget(int step)
    {
        // NextTarget skips invalid entries and wraps around. With nothing valid it returns -1, and
        // the target stays as it is.
        var next = PortableMapRules.NextTarget(ValidTargets(), targetIndex, step);
        if (next != -1)
        {
            SetTarget(next);
        }
    }

    /// <summary>Follows the target that the map's holder chose.</summary>
    public void FollowTarget(ulong targetId)
    {
        // The holder's choice arrives as an id from MapTargetSync.IdOf and is matched against this
        // client's list by that id rather than by index.
        var index = Radar.radarTargets.FindIndex(t => t?.transform != null && MapTargetSync.IdOf(t.transform) == targetId);
        if (index == -1)
        {
            Plugin.Log.LogWarning($"The Mapper holder chose radar target {targetId}, which this player's radar does not have.");
            return;
        }
        // Skipping an unchanged target keeps the transition from replaying.
        if (index != targetIndex)
        {
            SetTarget(index);
        }
    }

    public void ShowTargetTip()
    {
        // Checks the range because the index can outlive its list entry.
        var name = targetIndex >= 0 && targetIndex < Radar.radarTargets.Count ? Radar.radarTargets[targetIndex].name : "brak";
        HUDManager.Instance.ChangeControlTip(2, $"Cel: {name} [Q/E]");
    }

    private void SetTarget(int index)
    {
        targetIndex = index;
        // The transition plays on every client. Only the owner updates its HUD tip and sends the
        // choice, so a client calling this from FollowTarget does not send it back.
        transition.SetTrigger(TransitionTrigger);
        if (!device.IsOwner || index == -1)
        {
            return;
        }
        ShowTargetTip();
        MapTargetSync.Send(device, Radar.radarTargets[index].transform);
    }

    /// <summary>
    /// Points the camera at this map's own target and sets what the render needs for it.
    /// Returns false when no target is left.
    /// </summary>
    private bool TryAimAtTarget()
    {
        var targets = Radar.radarTargets;
        // A missing, out-of-range or no-longer-valid target is replaced by the next valid one,
        // searching forward. For an out-of-range index, the search starts at the first entry.
        if (targetIndex < 0 || targetIndex >= targets.Count || !IsValid(targets[targetIndex]))
        {
            var first = PortableMapRules.NextTarget(ValidTargets(), targetIndex, 1);
            if (first == -1)
            {
                return false;
            }
            SetTarget(first);
        }

        var radar = targets[targetIndex];
        // Non-player targets get no player component lookup, and Locate places them Inside.
        var player = radar.isNonPlayer ? null : radar.transform.GetComponent<PlayerControllerB>();
        var position = player == null ? radar.transform.position : PlayerPosition(player);

        // Example: a living player outside both the factory and the ship gives Outside, which
        // widens both clip planes by 18 units.
        location = PortableMapRules.Locate(player != null, player != null && player.isInHangarShipRoom, player != null && player.isInsideFactory);
        showsContour = PortableMapRules.ShowsContour(player != null, player != null && player.isInsideFactory, position.y);
        // The contour is looked up by tag only when it is needed. It is cached on the ship radar,
        // where the render hooks read it.
        if (showsContour && Radar.contourMap == null)
        {
            Radar.contourMap = GameObject.FindGameObjectWithTag("TerrainContourMap");
        }
        // Placed ContourBelowTarget below a living player's head, otherwise below the target
        // position.
        contourHeight = (player != null && !player.isPlayerDead ? player.playerGlobalHead.position.y : position.y) - PortableMapRules.ContourBelowTarget;

        // Places the camera CameraHeight above the target; its rotation stays as copied from the
        // ship's radar camera.
        cam.transform.position = position + Vector3.up * PortableMapRules.CameraHeight;
        (cam.nearClipPlane, cam.farClipPlane) = PortableMapRules.ClipPlanes(location, Radar.cameraNearPlane, Radar.cameraFarPlane);
        return true;
    }

    /// <summary>
    /// Chooses where a player shows on the map: a living player at their body, a dead one
    /// redirected to an enemy at that enemy, otherwise at an active corpse, otherwise at
    /// placeOfDeath.
    /// </summary>
    private static Vector3 PlayerPosition(PlayerControllerB player)
    {
        if (!player.isPlayerDead)
        {
            return player.transform.position;
        }
        if (player.redirectToEnemy != null)
        {
            return player.redirectToEnemy.transform.position;
        }
        if (player.deadBody != null && player.deadBody.gameObject.activeSelf)
        {
            return player.deadBody.transform.position;
        }
        return player.placeOfDeath;
    }

    private static List<bool> ValidTargets()
    {
        return Radar.radarTargets.Select(IsValid).ToList();
    }

    /// <summary>
    /// Null entries and destroyed transforms are invalid, and non-player targets always count.
    /// Players count while they are controlled, dead or redirected to an enemy, which are the cases
    /// PlayerPosition handles.
    /// </summary>
    private static bool IsValid(TransformAndName target)
    {
        if (target?.transform == null)
        {
            return false;
        }
        if (target.isNonPlayer)
        {
            return true;
        }
        var player = target.transform.GetComponent<PlayerControllerB>();
        return player.isPlayerControlled || player.isPlayerDead || player.redirectToEnemy != null;
    }

    /// <summary>Blanks the screen.</summary>
    private void Clear()
    {
        // Saves and restores the active render target, so clearing this texture does not change
        // where other rendering goes.
        var previous = RenderTexture.active;
        RenderTexture.active = texture;
        GL.Clear(true, true, Color.black);
        RenderTexture.active = previous;
    }

    private void OnDestroy()
    {
        // Unregistered first, so the render hooks no longer match this camera.
        ByCamera.Remove(cam);
        if (cam != null)
        {
            Destroy(cam.gameObject);
        }
        texture.Release();
        Destroy(texture);
        // The materials are the instances this renderer made through materials, so they are
        // destroyed with the screen.
        foreach (var material in materials) Destroy(material);
    }
}
