/*
 * Watches the local player on the game thread each frame. While the player lives and recording is
 * wanted, screen and sound are captured. On death, capture runs SecondsAfterDeath longer. Then the
 * last KeptSeconds of audio and screen frames are packed into a Recording and written to bytes on
 * a pool thread, and the result comes back through a concurrent queue for Update to deliver.
 */
using System;
using GameNetcodeStuff;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Multipla.Recordings;

// Keeps the last seconds of picture and sound and writes them to a file when
// the player dies.
internal sealed class DeathRecorder : MonoBehaviour
{
    // Collects the screen while capturing.
    private readonly ScreenCapture screen = new();
    /// <summary>
    /// Filled by pool threads in Snapshot and drained by Update; this queue is the only hand-off
    /// between them.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> finished = new();
    private AudioTap? tap;
    private bool capturing;
    private bool wasDead;
    /// <summary>
    /// Time.time at which to take the snapshot, set only at a death while capturing, and cleared
    /// when the snapshot is taken or the round ends.
    /// </summary>
    private float? snapshotAt;

    private void OnDestroy() => screen.Dispose();

    private void Update()
    {
        // Files written off the game thread are handed on here, on the game thread.
        while (finished.TryDequeue(out var file)) RecordingNetwork.Deliver(file);

        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || StartOfRound.Instance == null)
        {
            // No round to record: whatever was pending is given up.
            if (capturing)
            {
                SetCapturing(false, player);
            }

            snapshotAt = null;
            wasDead = false;
            return;
        }

        // The moment of death: capturing goes on for the seconds after it, then the snapshot.
        if (player.isPlayerDead && !wasDead && capturing)
        {
            // Fires once per death because of wasDead, and only if capturing was already on, so a
            // death while RecordMyDeaths was off records nothing.
            snapshotAt = Time.time + RecordingRules.SecondsAfterDeath;
        }

        wasDead = player.isPlayerDead;
        if (snapshotAt is { } at && Time.time >= at)
        {
            snapshotAt = null;
            Snapshot(player);
            SetCapturing(false, player);
        }

        // A pending snapshot keeps capture on though the player is dead; otherwise capture follows
        // RecordMyDeaths while alive. After a snapshot both parts are false, so capture stays off.
        var wanted = snapshotAt != null || (!player.isPlayerDead && RecordingState.RecordMyDeaths);
        if (wanted != capturing)
        {
            SetCapturing(wanted, player);
        }

        if (capturing)
        {
            screen.Tick(Time.deltaTime);
        }
    }

    private void SetCapturing(bool on, PlayerControllerB player)
    {
        if (on && !capturing)
        {
            // Together with the Recording setter, which clears the tap's rings, this makes each
            // capture start empty.
            screen.Clear();
            tap = AudioTap.AttachTo(player.activeAudioListener);
        }

        if (tap != null)
        {
            tap.Recording = on;
        }

        capturing = on;
    }

    private void Snapshot(PlayerControllerB player)
    {
        var now = Seconds(Stopwatch.GetTimestamp());
        var keptSeconds = RecordingState.KeptSeconds;
        var (heard, voice, latest) = tap.Latest(keptSeconds);
        // Audio start is the last listener write minus the kept samples' length. For example,
        // 32000 samples at 16 kHz ending at 100.0 s gives a start of 98.0 s. With no audio, the
        // start falls back to now minus keptSeconds.
        var start = heard.Length > 0 ? Seconds(latest) - heard.Length / (double)RecordingRules.AudioSampleRate : now - keptSeconds;

        // Start is turned back into Stopwatch ticks to drop older frames, and each frame gets its
        // millisecond offset from the same start, so picture and sound share one zero.
        var frames = screen.Since((long)(Math.Ceiling(start * Stopwatch.Frequency)))
            .OrderBy(f => f.Ticks)
            .Select(f => new VideoFrame((int)Math.Round((Seconds(f.Ticks) - start) * 1000), f.File))
            .ToList();

        var round = StartOfRound.Instance;
        var info = new RecordingInfo(
            player.playerUsername,
            round.currentLevel.PlanetName,
            round.gameStats.daysSpent + 1,
            DeathCause.Describe(player),
            DateTime.UtcNow);
        var recording = new Recording(info, frames, RecordingRules.AudioSampleRate, heard, voice);
        Plugin.Log.LogInfo($"Recorded the last {recording.DurationMs / 1000} s before the death of {info.Player} ({frames.Count} frames).");

        // The file is written off the game thread; an exception is logged and that recording is
        // lost.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                finished.Enqueue(RecordingFile.Write(recording));
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Could not write the recording: {error}");
            }
        });
    }

    // A Stopwatch timestamp in seconds.
    private static double Seconds(long timestamp) => (double)timestamp / Stopwatch.Frequency;
}
