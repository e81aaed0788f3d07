// Stand-in for the game's ship monitor (ManualCameraRenderer: the radar camera, the monitor mesh and the radar
// targets), TransformAndName (a radar target), HUDManager (the player's view, tips and control tips) and
// QuickMenuManager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class TransformAndName
{
    public string name;
    public Transform transform;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool isNonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        this.isNonPlayer = isNonPlayer;
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public Camera mapCamera;
    public MeshRenderer mesh;
    public int materialIndex;
    public Material onScreenMat;
    public List<TransformAndName> radarTargets = new();
    public int targetTransformIndex;
    public LineRenderer lineFromRadarTargetToExit;
    public GameObject contourMap;
    public float cameraNearPlane = -2.47f;
    public float cameraFarPlane = 7.52f;

    // The ship's radar camera hangs above its current target.
    private void LateUpdate()
    {
        if (targetTransformIndex < 0 || targetTransformIndex >= radarTargets.Count) return;
        var target = radarTargets[targetTransformIndex].transform;
        if (target == null) return;
        mapCamera.transform.position = target.position + Vector3.up * 3.636f;
        mapCamera.nearClipPlane = cameraNearPlane;
        mapCamera.farClipPlane = cameraFarPlane;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public RawImage playerScreenTexture;
    public string[] controlTipLines = new string[4];

    private string shownTips = "";
    private Texture2D view;
    private Color32[] pixels;

    private void Awake()
    {
        Instance = this;
        view = new Texture2D(640, 360, TextureFormat.RGBA32, false);
        pixels = new Color32[640 * 360];
        playerScreenTexture.texture = view;
    }

    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        if (clearAllOther) Array.Fill(controlTipLines, "");
        controlTipLines[toolTipNumber] = changeTo;
        PrintControlTips();
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i] = i < allLines.Length ? allLines[i] : "";
        PrintControlTips();
    }

    public void ClearControlTips()
    {
        Array.Fill(controlTipLines, "");
        PrintControlTips();
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
    {
        // Only prints here; the game's HUDManager shows the tip on the player's screen.
        Console.Out.WriteLine($"[HUD] Tip: {headerText}: {bodyText}");
    }

    // Printed when they change.
    private void PrintControlTips()
    {
        var tips = string.Join(" | ", Array.FindAll(controlTipLines, l => !string.IsNullOrEmpty(l)));
        if (tips != shownTips) Console.Out.WriteLine($"[HUD] Control tips: {(tips.Length > 0 ? tips : "(none)")}");
        shownTips = tips;
    }

    // The player's view: a plain picture of the local player's state that changes every frame.
    private void LateUpdate()
    {
        // The game shows its rendered gameplay camera in playerScreenTexture; this stub paints the
        // picture itself.
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null) return;
        Color32 sky = player.isPlayerDead ? new Color32(90, 10, 10, 255)
            : player.isInsideFactory ? new Color32(30, 30, 40, 255)
            : player.isInHangarShipRoom ? new Color32(70, 80, 95, 255)
            : new Color32(60, 110, 60, 255);
        Color32 mark = new(240, 240, 200, 255), bar = new(230, 150, 40, 255);
        int markX = (int)(Time.time * 120f) % 600;
        int barWidth = (int)(Mathf.Clamp01(player.sprintMeter) * 600);
        int lookY = 180 + (int)(player.gameplayCamera.transform.forward.y * 150f);
        for (int y = 0; y < 360; y++)
        {
            for (int x = 0; x < 640; x++)
            {
                bool isMark = x >= markX && x < markX + 40 && Math.Abs(y - lookY) < 20;
                bool isBar = y >= 12 && y < 24 && x >= 20 && x < 20 + barWidth;
                pixels[y * 640 + x] = isMark ? mark : isBar ? bar : sky;
            }
        }
        view.SetPixels32(pixels);
        view.Apply(false);
    }
}
