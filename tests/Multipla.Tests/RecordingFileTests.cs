using System;
using System.IO;
using System.Linq;
using Multipla.Recordings;
using Xunit;

namespace Multipla.Tests;

public class RecordingFileTests
{
    static readonly RecordingInfo Info = new("Ala", "Moon", 3, "Mauling", new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc));
    // magic 4 + version 1 + "Ala" 4 + "Moon" 5 + day 4 + "Mauling" 8 + ticks 8
    const int FrameCountAt = 34;

    internal static Recording Sample(short[] voice = null) => new(Info,
        [new VideoFrame(0, [1, 2, 3]), new VideoFrame(40, [4, 5])],
        16000, [100, -200, 32000, 7], voice ?? [1, 2, 3000, -4]);

    // Everything written reads back, the layout points at each frame's bytes, and the
    // duration is the later of the last frame and the end of the sound.
    [Fact]
    public void RoundTripAndLayout()
    {
        var bytes = RecordingFile.Write(Sample());
        var read = RecordingFile.Read(bytes);
        Assert.Equal(Info, read.Info);
        Assert.Equal(new[] { 0, 40 }, read.Frames.Select(f => f.TimeMs));
        Assert.Equal(new byte[] { 4, 5 }, read.Frames[1].Jpeg);
        Assert.Equal(16000, read.SampleRate);
        Assert.Equal(new short[] { 100, -200, 32000, 7 }, read.GameSound);
        Assert.Equal(new short[] { 1, 2, 3000, -4 }, read.Voice);
        // The mix is clipped to the sample range.
        Assert.Equal(new short[] { 101, -198, 32767, 3 }, read.MixedSound());

        using var stream = new MemoryStream(bytes);
        var layout = RecordingFile.ReadLayout(stream);
        Assert.Equal(Info, layout.Info);
        Assert.Equal(new byte[] { 4, 5 }, RecordingFile.ReadFrame(stream, layout.Frames[1]));
        Assert.Equal(40, layout.DurationMs);
        Assert.Equal(3000, RecordingFile.Duration(40, 48000, 16000));

        // An empty voice is stored as silence of the game sound's length.
        Assert.Equal(new short[4], RecordingFile.Read(RecordingFile.Write(Sample([]))).Voice);
    }

    // Version 1 files have no voice block: they read with an empty voice.
    [Fact]
    public void ReadsVersionOne()
    {
        var v2 = RecordingFile.Write(Sample());
        var v1 = v2[..^8];
        v1[4] = 1;
        Assert.Empty(RecordingFile.Read(v1).Voice);
        Assert.Equal(new short[] { 100, -200, 32000, 7 }, RecordingFile.Read(v1).GameSound);
        Assert.Equal(2, RecordingFile.ReadLayout(new MemoryStream(v1)).Frames.Count);
    }

    // Each damage is reported as InvalidDataException by both readers, never as a crash or
    // a huge allocation.
    [Theory]
    [InlineData("magic")]
    [InlineData("version")]
    [InlineData("header cut")]
    [InlineData("frames cut")]
    [InlineData("sound cut")]
    [InlineData("negative count")]
    [InlineData("huge frame")]
    [InlineData("zero rate")]
    public void DamageIsInvalidData(string damage)
    {
        var bytes = RecordingFile.Write(Sample());
        // frame count, then per frame time 4 + length 4 + bytes
        int rateAt = FrameCountAt + 4 + 8 + 3 + 8 + 2;
        switch (damage)
        {
            case "magic": bytes[0] ^= 0xFF; break;
            case "version": bytes[4] = 3; break;
            case "header cut": bytes = bytes[..20]; break;
            case "frames cut": bytes = bytes[..(FrameCountAt + 10)]; break;
            case "sound cut": bytes = bytes[..^3]; break;
            case "negative count": Put(bytes, FrameCountAt, -1); break;
            case "huge frame": Put(bytes, FrameCountAt + 8, 1 << 30); break;
            case "zero rate": Put(bytes, rateAt, 0); break;
        }
        Assert.Throws<InvalidDataException>(() => RecordingFile.Read(bytes));
        Assert.Throws<InvalidDataException>(() => RecordingFile.ReadLayout(new MemoryStream(bytes)));
    }

    static void Put(byte[] bytes, int at, int value) => BitConverter.GetBytes(value).CopyTo(bytes, at);
}
