using System.Collections.Generic;
using Multipla.Recordings;
using Xunit;

namespace Multipla.Tests;

public class TransferTests
{
    // A piece must lie inside a believable file and be at most one piece long.
    [Theory]
    [InlineData(10000, 4000, 4000, true)]
    [InlineData(10000, 8000, 2000, true)]     // the short last piece
    [InlineData(10000, 8000, 2001, false)]    // runs past the end
    [InlineData(10000, -1, 100, false)]
    [InlineData(10000, 0, 0, false)]
    [InlineData(10000, 0, 4001, false)]
    [InlineData(0, 0, 1, false)]
    [InlineData(64 * 1024 * 1024 + 1, 0, 4000, false)]
    public void PieceFitsFile(int fileBytes, int offset, int length, bool valid)
    {
        Assert.Equal(valid, FilePieces.IsValid(fileBytes, offset, length));
        if (valid) Assert.Equal(length, FilePieces.LengthAt(fileBytes, offset));
    }

    // Pieces join only in order, for the same id and size; offset 0 starts over.
    [Fact]
    public void AssemblyAcceptsOnlyTheNextPiece()
    {
        var a = PieceAssembly.Continue(null, 7, 6, 0, [1, 2, 3]);
        Assert.NotNull(a);
        Assert.Null(PieceAssembly.Continue(a, 7, 6, 4, [9]));          // out of order
        Assert.Null(PieceAssembly.Continue(a, 8, 6, 3, [4]));          // another file's piece
        Assert.Null(PieceAssembly.Continue(a, 7, 7, 3, [4]));          // another size
        Assert.Null(PieceAssembly.Continue(null, 7, 6, 3, [4]));       // nothing to continue
        Assert.Null(PieceAssembly.Continue(null, 7, -1, 0, [1]));      // a false size
        Assert.False(a.TryAdd(3, [4, 5, 6, 7]));                        // overrun
        Assert.Same(a, PieceAssembly.Continue(a, 7, 6, 3, [4, 5, 6]));
        Assert.True(a.IsComplete);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, a.File);

        var again = PieceAssembly.Continue(a, 7, 6, 0, [1]);
        Assert.NotSame(a, again);
        Assert.Equal(0.5f, PieceAssembly.Continue(again, 7, 6, 1, [2, 3])!.Progress);
    }

    // The unsent fraction carries over; a stall owes at most a quarter second.
    [Fact]
    public void PieceRateCarriesFractionAndCapsBacklog()
    {
        var rate = new PieceRate();
        Assert.Equal(1, rate.Due(0.016f, 100));
        Assert.Equal(2, rate.Due(0.016f, 100));
        Assert.Equal(15, rate.Due(5f, 60));
        rate.Due(0.01f, 60);
        rate.Reset();
        Assert.Equal(0, rate.Due(0.01f, 60));
    }

    static List<int> Drain(CopyTransfer transfer)
    {
        var offsets = new List<int>();
        while (transfer.TryNextPiece(out var offset, out var length)) { offsets.Add(offset); Assert.Equal(FilePieces.LengthAt(transfer.File.Length, offset), length); }
        return offsets;
    }

    // No more than the window goes out unacknowledged; stale, foreign and premature
    // acknowledgements are ignored; the full one ends the transfer.
    [Fact]
    public void WindowAndAcknowledgement()
    {
        var t = new CopyTransfer();
        t.Start(1, "a", new byte[300_000], urgent: false);
        Assert.Equal(66, Drain(t).Count);            // 264000 bytes in flight
        t.Acknowledge(2, 64_000);
        t.Acknowledge(1, 300_000);
        Assert.Equal(0, t.Acked);
        t.Acknowledge(1, 64_000);
        t.Acknowledge(1, 60_000);
        Assert.Equal(64_000, t.Acked);
        Assert.Equal(9, Drain(t).Count);             // to the end of the file
        t.Acknowledge(1, 300_000);
        Assert.Null(t.File);
        Assert.True(t.IsIdle);

        Assert.True(CopyTransfer.IsAckDue(128_000, 300_000));
        Assert.True(CopyTransfer.IsAckDue(300_000, 300_000));
        Assert.False(CopyTransfer.IsAckDue(132_000, 300_000));
    }

    // Only unacknowledged bytes can stall, one frame counts at most a second, and
    // progress restarts the clock.
    [Fact]
    public void StallNeedsTenSecondsWithoutProgress()
    {
        var t = new CopyTransfer();
        t.Start(1, "a", new byte[10_000], urgent: false);
        Assert.False(t.Stalled(60f));                // nothing sent yet
        t.TryNextPiece(out _, out _);
        for (int i = 0; i < 9; i++) Assert.False(t.Stalled(30f));
        t.Acknowledge(1, 4000);
        t.TryNextPiece(out _, out _);
        for (int i = 0; i < 9; i++) Assert.False(t.Stalled(1f));
        Assert.True(t.Stalled(1f));
    }

    // The line is ordered by name, greatest first; duplicates are skipped and an
    // interrupted copy goes back in line.
    [Fact]
    public void QueueOrder()
    {
        var t = new CopyTransfer();
        t.Enqueue(1, "20260101-a");
        t.Enqueue(3, "20260103-c");
        t.Enqueue(2, "20260102-b");
        t.Enqueue(3, "20260103-c");
        t.Enqueue(4, "20260104-d");
        t.Remove(4);
        t.Start(5, "20260102-e", new byte[10], urgent: true);
        t.Interrupt();
        Assert.Null(t.File);
        var order = new List<int>();
        while (t.TryDequeue(out var id)) order.Add(id);
        Assert.Equal(new[] { 3, 5, 2, 1 }, order);
        Assert.True(t.IsIdle);
    }
}
