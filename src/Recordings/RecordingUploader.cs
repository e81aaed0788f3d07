/*
 * Queues finished recordings and streams them to the host a piece at a time from Update, at a pace
 * set by PieceRate and PiecesPerSecond. Only the file at the front of the queue is in progress;
 * offset marks how far it has gone. Cancel drops the whole queue and the partial progress.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Multipla.Recordings;

/// <summary>
/// Sends recordings to the host one piece at a time from Update, so files of any size go out
/// while the client keeps playing.
/// </summary>
sealed class RecordingUploader : MonoBehaviour
{
    const int PiecesPerSecond = 32;

    /// <summary>
    /// Each file keeps the UTC tick count from when it was queued, and that count is sent with
    /// every piece of the file.
    /// </summary>
    readonly Queue<(long Ticks, byte[] File)> outgoing = new();
    readonly PieceRate rate = new();
    /// <summary>
    /// Byte position in the front file; reset to 0 when that file finishes or on Cancel.
    /// </summary>
    int offset;

    public void Enqueue(byte[] file)
    {
        outgoing.Enqueue((System.DateTime.UtcNow.Ticks, file));
    }

    public void Cancel()
    {
        if (outgoing.Count > 0)
        {
            Plugin.Log.LogWarning($"Left the lobby with {outgoing.Count} recording(s) not fully sent to the host; they are lost.");
        }

        outgoing.Clear();
        offset = 0;
    }

    void Update()
    {
        if (outgoing.Count == 0)
        {
            rate.Reset();
            return;
        }

        int due = rate.Due(Time.unscaledDeltaTime, PiecesPerSecond);
        for (int n = 0; n < due && outgoing.Count > 0; n++)
        {
            (long ticks, byte[] file) = outgoing.Peek();
            // FilePieces decides the piece length for this offset, and the offset moves by exactly
            // that amount.
            int length = FilePieces.LengthAt(file.Length, offset);
            RecordingNetwork.SendUploadPiece(ticks, file, offset, length);
            offset += length;

            // Once the front file is finished, any pieces still due this frame go to the next
            // queued file.
            if (offset >= file.Length)
            {
                outgoing.Dequeue();
                offset = 0;
                Plugin.Log.LogInfo($"Recording sent to the host ({file.Length / 1024} KB).");
            }
        }
    }
}
