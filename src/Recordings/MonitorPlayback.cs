using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Multipla.Recordings;

/// <summary>
/// A recording that is being played on the ship's monitor and in a speaker beside it.
/// The host decides when it plays, pauses, seeks and stops; a player looking at the screen
/// sends those requests with the arrow keys and sees the status in the cursor tip.
/// </summary>
internal sealed class MonitorPlayback : MonoBehaviour
{
    /// <summary>
    /// The linear rolloff reaches silence at this distance from the speaker.
    /// </summary>
    private const float SoundMaxDistance = 30f;

    /// <summary>
    /// -1 means nothing is on the monitor; Stop and Abandon do nothing then.
    /// </summary>
    private int playId = -1;
    private Recording? recording;
    private float downloadProgress;
    /// <summary>
    /// Null until the host's first waiting count arrives.
    /// </summary>
    private (int Ready, int Players)? waiting;
    private int[] frameTimesMs = [];
    private bool started;
    /// <summary>
    /// -1 makes the next Update load the image of the current moment even if the frame index has
    /// not changed.
    /// </summary>
    private int shownFrame = -1;

    private AudioSource? speaker;
    private AudioClip? clip;
    private Texture2D? picture;
    private Material? screen;
    /// <summary>
    /// The monitor's own material, saved by Begin and put back by Stop.
    /// </summary>
    private Material? replaced;

    /// <summary>How near the player must be to the screen to control the playback.</summary>
    private const float ControlDistance = 8f;

    /// <summary>
    /// Degrees between the gaze and the direction to the screen.
    /// </summary>
    private const float ControlAngle = 30f;
    private const int BarHeight = 4;
    /// <summary>
    /// LoadImage resizes the texture to the size of the JPEG, so DrawStill sets it back to this
    /// size before drawing.
    /// </summary>
    private const int StillWidth = 256;
    private const int StillHeight = 144;
    private static readonly Color32 BarDone = new(220, 220, 220, 255);
    private static readonly Color32 BarLeft = new(60, 60, 60, 255);
    /// <summary>
    /// Shared and never written, so every still starts from the same blank frame.
    /// </summary>
    private static readonly Color32[] Black = new Color32[StillWidth * StillHeight];

    /// <summary>Whether the recording is playing now.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>Once the recording has played to its end.</summary>
    public bool Finished { get; private set; }

    /// <summary>
    /// The long keeps timeSamples * 1000 from overflowing after about 2.1 million samples. At
    /// 44,100 Hz, 66,150 samples gives 1500 ms.
    /// </summary>
    public int PositionMs => speaker == null || clip == null ? 0 : (int)((long)speaker.timeSamples * 1000 / clip.frequency);
    public int DurationMs => recording?.DurationMs ?? 0;

    /// <summary>The download picture, from the moment the download starts.</summary>
    public void ShowDownload(int id, string label)
    {
        Begin(id, label);
        DrawStill(0f);
    }

    /// <summary>
    /// The fraction of the file that has crossed so far, shown while the recording is still loading.
    /// </summary>
    public void DownloadProgress(int id, float progress)
    {
        if (id != playId || recording != null) { return; }   // once everything is here, the recording's own picture is shown
        downloadProgress = progress;
        DrawStill(progress);
    }

    /// <summary>Once everything is here; the beginning is still the host's to give.</summary>
    public void Show(int id, Recording loaded, string label)
    {
        // ShowDownload has usually already begun this play. Beginning again would restore the
        // material and throw away the picture.
        if (playId != id) { Begin(id, label); }
        recording = loaded;
        frameTimesMs = loaded.Frames.Select(frame => frame.TimeMs).ToArray();

        short[] samples = loaded.MixedSound();
        // Even without sound the clip lasts for at least as long as the picture, so the speaker
        // never runs out before the very last image has been shown.
        int length = Math.Max(samples.Length, (int)((long)loaded.DurationMs * loaded.SampleRate / 1000)) + 1;
        // The clip is longer than the sound, for example 480,001 samples for 10,000 ms at 48,000
        // Hz. SetData fills only the sound, so the rest stays silent.
        clip = AudioClip.Create("Multipla recording", length, 1, loaded.SampleRate, false);
        float[] floats = new float[samples.Length];
        // Scales a short into the range -1 to 1 that AudioClip expects.
        for (int i = 0; i < floats.Length; i++) { floats[i] = samples[i] / 32767f; }
        clip.SetData(floats, 0);

        speaker!.clip = clip;
        speaker.timeSamples = 0;
        shownFrame = -1;

        if (loaded.Frames.Count == 0) { DrawStill(0f); return; }
        // The first image stays until the host sends a state.
        picture!.LoadImage(loaded.Frames[0].Jpeg);
        DrawBar(0f);
    }

    /// <summary>What the host decided about the playback.</summary>
    public void Receive(PlaybackPacket packet)
    {
        if (packet.PlayId != playId) { return; }
        switch (packet)
        {
            case PlaybackWaiting w:
                waiting = (w.Ready, w.Players);
                if (recording == null) { DrawStill(downloadProgress); }
                break;
            // A state that arrives before the recording has loaded is dropped, because Apply needs
            // the clip.
            case PlaybackState state when recording != null:
                Apply(state.Playing, state.PositionMs);
                break;
            case PlaybackEnd:
                Stop();
                break;
        }
    }

    /// <summary>The playback was closed and the monitor gets its own material back.</summary>
    public void Stop()
    {
        if (playId == -1) { return; }
        ManualCameraRenderer monitor = StartOfRound.Instance.mapScreen;
        Material[] materials = monitor.mesh.sharedMaterials;
        // The material is put back only if the slot still holds this playback's material.
        if (materials[monitor.materialIndex] == screen)
        {
            materials[monitor.materialIndex] = replaced;
            monitor.mesh.sharedMaterials = materials;
        }
        speaker!.Stop();
        Abandon();
    }

    /// <summary>
    /// Drops whatever is being played without touching the monitor's material.
    /// </summary>
    public void Abandon()
    {
        if (playId == -1) { return; }
        playId = -1;
        recording = null;
        waiting = null;
        started = false;
        IsPlaying = false;
        Finished = false;
        Destroy(clip);
        Destroy(picture);
        Destroy(screen);
    }

    private void Begin(int id, string label)
    {
        // Stopping first puts the monitor's own material back. Without it, the previous play's
        // screen would be saved as the one to restore.
        Stop();
        playId = id;
        downloadProgress = 0f;
        shownFrame = -1;

        ManualCameraRenderer monitor = StartOfRound.Instance.mapScreen;
        picture = new Texture2D(StillWidth, StillHeight, TextureFormat.RGB24, false);

        screen = new Material(monitor.onScreenMat) { mainTexture = picture };
        Material[] materials = monitor.mesh.sharedMaterials;
        replaced = materials[monitor.materialIndex];
        materials[monitor.materialIndex] = screen;
        monitor.mesh.sharedMaterials = materials;
        // One speaker is made and reused for every play.
        if (speaker == null) { speaker = CreateSpeaker(monitor.mesh.transform); }
        speaker.volume = RecordingState.PlaybackVolume;

        HUDManager.Instance.DisplayTip(RecordingTexts.MonitorTitle, label);
    }

    private void Apply(bool playing, int positionMs)
    {
        if (playing) { speaker!.Play(); } else { speaker!.Pause(); }
        // A seek past the end lands on the last sample. For example, 5000 ms at 44,100 Hz is
        // sample 220,500.
        speaker.timeSamples = Math.Min(clip!.samples - 1, (int)((long)positionMs * clip.frequency / 1000));
        // Until this first state, Update and the arrow keys do nothing.
        started = true;
        IsPlaying = playing;
        Finished = false;
        shownFrame = -1;   // the image at the next turn is straightaway the image of this moment
    }

    private void Update()
    {
        if (recording == null || !started) { return; }
        // The speaker stopping on its own means the clip ran out, and the clip lasts at least as
        // long as the picture.
        if (IsPlaying && !speaker!.isPlaying) { IsPlaying = false; Finished = true; return; }

        int playingMs = PositionMs;
        int frame = RecordingRules.FrameAt(frameTimesMs, playingMs);
        if (frame == shownFrame || frame == -1) { return; }
        shownFrame = frame;
        picture!.LoadImage(recording.Frames[frame].Jpeg);
        // The bar is drawn after LoadImage, because LoadImage replaces every pixel.
        DrawBar((float)playingMs / recording.DurationMs);
    }

    private void LateUpdate()
    {
        if (playId == -1) { return; }
        GameNetcodeStuff.PlayerControllerB? player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || player.inTerminalMenu || player.isTypingChat || player.quickMenuManager.isMenuOpen) { return; }

        Transform eyes = player.gameplayCamera.transform;
        Vector3 toScreen = StartOfRound.Instance.mapScreen.mesh.transform.position - eyes.position;
        if (toScreen.magnitude > ControlDistance || Vector3.Angle(eyes.forward, toScreen) > ControlAngle) { return; }   // not at the screen

        // The status is written only into an empty tip, so any other tip is left as it is.
        if (player.cursorTip.text.Length == 0) { player.cursorTip.text = Status(); }

        Keyboard? keyboard = Keyboard.current;
        if (keyboard == null || !started) { return; }
        // Only one request goes out per frame; down wins over the other keys.
        if (keyboard.downArrowKey.wasPressedThisFrame) { RecordingNetwork.Request(RecordingRequest.TogglePause, playId); }
        else if (keyboard.leftArrowKey.wasPressedThisFrame) { RecordingNetwork.Request(RecordingRequest.Seek, -RecordingState.SeekStepMs); }
        else if (keyboard.rightArrowKey.wasPressedThisFrame) { RecordingNetwork.Request(RecordingRequest.Seek, RecordingState.SeekStepMs); }
        else if (keyboard.upArrowKey.wasPressedThisFrame) { RecordingNetwork.Request(RecordingRequest.Stop, playId); }
    }

    private string Status()
    {
        if (recording == null) { return RecordingTexts.Downloading(downloadProgress); }
        if (!started) { return RecordingTexts.WaitingForPlayers(waiting); }
        return RecordingTexts.Controls(PositionMs, recording.DurationMs, IsPlaying);
    }

    /// <summary>The picture when nothing can show on the screen except what is being loaded or waited for.</summary>
    private void DrawStill(float progress)
    {
        if (picture!.width != StillWidth || picture.height != StillHeight) { picture.Reinitialize(StillWidth, StillHeight); }
        picture.SetPixels32(Black);
        DrawBar(progress);
    }

    private void DrawBar(float fraction)
    {
        int width = picture!.width;
        // With a width of 256 and a fraction of 0.5, 128 pixels are filled.
        int filled = Mathf.RoundToInt(Mathf.Clamp01(fraction) * width);
        Color32[] row = new Color32[width * BarHeight];
        for (int y = 0; y < BarHeight; y++)
        {
            for (int x = 0; x < width; x++) { row[y * width + x] = x < filled ? BarDone : BarLeft; }
        }
        // Row 0 is the bottom of a Unity texture, so the bar sits along the lower edge.
        picture.SetPixels32(0, 0, width, BarHeight, row);
        picture.Apply(false);
    }

    /// <summary>
    /// A 3D speaker on the monitor whose sound fades linearly with distance.
    /// </summary>
    private static AudioSource CreateSpeaker(Transform monitor)
    {
        GameObject owner = new("Multipla.RecordingSpeaker");
        // Parenting with false puts the speaker at the monitor's own position, and it moves with
        // the monitor.
        owner.transform.SetParent(monitor, false);
        AudioSource source = owner.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.maxDistance = SoundMaxDistance;
        source.playOnAwake = false;
        return source;
    }
}
