/*
 * Keeps a rolling buffer of small JPEG frames of the player's screen. On the main thread, Tick
 * blits the screen at the configured rate into a scaled render texture and requests an
 * asynchronous GPU readback. The readback callback passes the pixels to the thread pool, which
 * encodes a JPEG and adds it to frames under gate, dropping frames older than KeptSeconds. Since
 * copies out frames from a Stopwatch timestamp onward. Clear empties the buffer and bumps
 * generation, so encodes still in flight are thrown away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Multipla.Recordings;

/// <summary>
/// The player's screen, scaled down on the GPU: reading the full-size texture off the graphics
/// card every Update would stall the game.
/// </summary>
sealed class ScreenCapture : IDisposable
{
    /// <summary>
    /// While two readbacks are in flight, Tick skips capturing instead of queueing more GPU work.
    /// </summary>
    const int MaxPendingReadbacks = 2;

    RenderTexture scaled;
    float sinceCapture;
    /// <summary>
    /// Changed without the lock, because Unity runs readback callbacks on the main thread, like
    /// Tick.
    /// </summary>
    int pending;

    readonly object gate = new();
    readonly LinkedList<(long Ticks, byte[] File)> frames = new();
    /// <summary>
    /// Encodes carry the generation current at capture time; after Clear, mismatched frames are
    /// discarded.
    /// </summary>
    int generation;

    public void Tick(float deltaTime)
    {
        sinceCapture += deltaTime;

        float interval = 1f / RecordingState.FramesPerSecond;
        if (sinceCapture < interval || pending >= MaxPendingReadbacks)
        {
            return;
        }

        Texture source = HUDManager.Instance.playerScreenTexture.texture;
        if (source == null)
        {
            return;
        }

        // The remainder past one interval is carried over but capped at one interval. At 24 fps, a
        // 0.5 s stall leaves about 0.042 s, which allows one catch-up frame and no burst.
        sinceCapture = Math.Min(sinceCapture - interval, interval);

        int width = RecordingState.Width;
        // Keeps the screen's aspect ratio: width 256 on a 1920x1080 source gives 144.
        int height = Math.Max(2, Mathf.RoundToInt(width * (float)source.height / source.width));
        // The texture is rebuilt only when the Width setting or the source aspect changes.
        if (scaled == null || scaled.width != width || scaled.height != height)
        {
            DestroyScaled();
            scaled = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
        }

        Graphics.Blit(source, scaled);

        // Stamped at blit time, so the frame's age reflects the moment of capture, not the moment
        // of encoding.
        long timestamp = Stopwatch.GetTimestamp();
        int quality = RecordingState.JpegQuality;
        long keepTicks = (long)(RecordingState.KeptSeconds * Stopwatch.Frequency);
        int forGeneration = generation;

        pending++;
        AsyncGPUReadback.Request(scaled, 0, TextureFormat.RGBA32, request =>
        {
            pending--;
            if (request.hasError)
            {
                Plugin.Log.LogWarning("Reading a recording frame from the graphics card failed; the frame is skipped.");
                return;
            }

            // The readback data is only valid inside the callback, so it is copied into a managed
            // array before the work is queued.
            byte[] pixels = request.GetData<byte>(0).ToArray();
            ThreadPool.QueueUserWorkItem(_ => Encode(pixels, width, height, quality, timestamp, keepTicks, forGeneration));
        });
    }

    void Encode(byte[] pixels, int width, int height, int quality, long timestamp, long keepTicks, int forGeneration)
    {
        try
        {
            byte[] jpeg = ImageConversion.EncodeArrayToJPG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                                                           (uint)width, (uint)height, 0, quality);

            lock (gate)
            {
                // Clear ran after this frame was captured, so the frame belongs to the discarded
                // buffer.
                if (forGeneration != generation)
                {
                    return;
                }

                frames.AddLast((timestamp, jpeg));
                // Age is measured against the frame just added: with 22 kept seconds, anything
                // more than 22 s older than it goes.
                while (frames.Count > 0 && timestamp - frames.First.Value.Ticks > keepTicks)
                {
                    frames.RemoveFirst();
                }
            }
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"Encoding a recording frame failed: {error}");
        }
    }

    /// <summary>
    /// Returns a new list, so callers use it outside the lock; the JPEG arrays are the buffer's
    /// own.
    /// </summary>
    public List<(long Ticks, byte[] File)> Since(long fromTimestamp)
    {
        lock (gate)
        {
            var result = new List<(long Ticks, byte[] File)>();
            foreach ((long ticks, byte[] file) in frames)
            {
                if (ticks >= fromTimestamp)
                {
                    result.Add((ticks, file));
                }
            }

            return result;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            frames.Clear();
            generation++;
        }
    }

    void DestroyScaled()
    {
        if (scaled == null)
        {
            return;
        }

        scaled.Release();
        Object.Destroy(scaled);
        scaled = null;
    }

    /// <summary>
    /// Frees only the GPU texture; the frame buffer is left as is.
    /// </summary>
    public void Dispose() => DestroyScaled();
}
