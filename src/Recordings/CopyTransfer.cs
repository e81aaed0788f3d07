using System;
using System.Collections.Generic;

namespace Multipla.Recordings;

internal sealed class CopyTransfer
{
    /// <summary>
    /// At most this many sent bytes are ever awaiting acknowledgement.
    /// </summary>
    public const int WindowBytes = 256 * 1024;
    public const int AckEveryPieces = 16;
    public const float StallSeconds = 10;
    /// <summary>
    /// Caps one frame's share, so a single long hitch cannot trip the stall by itself.
    /// </summary>
    private const float MaxFrameSeconds = 1;

    // Time without progress while pieces are unacknowledged, reset on every
    // acknowledgement.
    private float sinceProgress;

    public byte[]? File { get; private set; }
    public int CopyId { get; private set; }
    public int Offset { get; private set; }
    public int Acked { get; private set; }
    public bool Urgent { get; set; }
    public PieceRate Rate { get; } = new();

    // Nothing being sent and nothing in line.
    public bool IsIdle => File == null && waiting.Count == 0;

    // The reader acknowledges every AckEveryPieces pieces (64000 bytes) and at the end of the file.
    public static bool IsAckDue(int receivedBytes, int fileBytes) =>
        receivedBytes == fileBytes || receivedBytes % (AckEveryPieces * FilePieces.PieceBytes) == 0;

    // Whether this copy is the one being sent.
    public bool IsSending(int copyId) => File != null && CopyId == copyId;

    // The line is kept in descending ordinal order of the names; a copy already
    // in line is skipped.
    public void Enqueue(int copyId, string name)
    {
        if (waiting.Exists(w => w.CopyId == copyId))
        {
            return;
        }

        // Inserted before the first name that sorts lower, and after any equal names. A line of
        // [c, a] with b added becomes [c, b, a].
        var at = waiting.FindIndex(w => string.CompareOrdinal(w.Name, name) < 0);
        waiting.Insert(at < 0 ? waiting.Count : at, (copyId, name));
    }

    public void Remove(int copyId) => waiting.RemoveAll(w => w.CopyId == copyId);

    /// <summary>
    /// Takes the head of the line, which is the ordinally greatest name.
    /// </summary>
    public bool TryDequeue(out int copyId)
    {
        copyId = 0;
        if (waiting.Count == 0)
        {
            return false;
        }

        copyId = waiting[0].CopyId;
        waiting.RemoveAt(0);
        return true;
    }

    public void Start(int copyId, string name, byte[] file, bool urgent)
    {
        File = file;
        CopyId = copyId;
        fileName = name;
        Offset = 0;
        Acked = 0;
        sinceProgress = 0;
        Urgent = urgent;
    }

    // The unfinished file goes back in line.
    public void Interrupt()
    {
        if (File == null)
        {
            return;
        }

        // Requeued and sorted again by name. Progress is not kept, because Start resets Offset and
        // Acked.
        Enqueue(CopyId, fileName);
        File = null;
    }

    // Drops the current file; what is still in line stays.
    public void Stop()
    {
        File = null;
    }

    // The next piece: sequentially through the file, no more than WindowBytes
    // ahead of the last acknowledgement.
    public bool TryNextPiece(out int offset, out int length)
    {
        offset = Offset;
        length = 0;

        // Sending stops at the end of the file or once WindowBytes are unacknowledged. With Acked
        // at 0 and Offset at 262144, nothing more goes out until an acknowledgement arrives.
        if (File == null || Offset == File.Length || Offset - Acked >= WindowBytes)
        {
            return false;
        }

        length = FilePieces.LengthAt(File.Length, Offset);
        Offset += length;
        return true;
    }

    public void Acknowledge(int copyId, int bytes)
    {
        // Ignores another copy's acknowledgement, a duplicate or older one, and one covering bytes
        // not yet sent.
        if (File is not { } file || CopyId != copyId || bytes <= Acked || bytes > Offset)
        {
            return;
        }

        Acked = bytes;
        sinceProgress = 0;
        if (Acked == file.Length)
        {
            // Once fully acknowledged the transfer ends by itself, and the next copy has to be
            // taken from the line.
            File = null;
        }
    }

    // True once unacknowledged pieces have waited StallSeconds without progress;
    // a single frame counts for at most MaxFrameSeconds.
    public bool Stalled(float deltaTime)
    {
        // With no unacknowledged bytes nothing can stall, so the clock restarts.
        if (File == null || Offset == Acked)
        {
            sinceProgress = 0;
            return false;
        }

        sinceProgress += Math.Min(deltaTime, MaxFrameSeconds);
        return sinceProgress >= StallSeconds;
    }

    private readonly List<(int CopyId, string Name)> waiting = [];
    private string fileName = "";
}
