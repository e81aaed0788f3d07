using System.Collections.Generic;
using System.Linq;
using Multipla.Recordings;
using Xunit;

namespace Multipla.Tests;

public class AudioTests
{
    static List<float> Run(Resampler resampler, float[] data, int offset, int count, int channels, List<float> into)
    {
        resampler.Process(data, offset, count, channels, into.Add);
        return into;
    }

    // 48 kHz stereo becomes 16 kHz mono: one output every third frame, channels averaged,
    // and a buffer split in two gives the same output as in one piece.
    [Fact]
    public void ResamplerDownmixesAndJoinsBuffers()
    {
        var stereo = Enumerable.Range(0, 12).SelectMany(i => new[] { 2f * i, 0f }).ToArray();
        Assert.Equal(new[] { 0f, 2f, 5f, 8f }, Run(new Resampler(48000, 16000), stereo, 0, 24, 2, []));

        var split = new Resampler(48000, 16000);
        var output = Run(split, stereo, 0, 10, 2, []);
        Assert.Equal(new[] { 0f, 2f, 5f, 8f }, Run(split, stereo, 10, 14, 2, output));

        // Upsampling interpolates; a trailing partial frame is dropped.
        Assert.Equal(new[] { 0f, 1f, 2f, 3f }, Run(new Resampler(8000, 16000), [2f, 4f], 0, 2, 1, []));
        Assert.Equal(new[] { 0f, 0.5f }, Run(new Resampler(8000, 16000), [1f, 1f, 5f], 0, 3, 2, []));
    }

    // The ring keeps the newest samples in order, clamps to the short range and forgets on Clear.
    [Fact]
    public void RingKeepsNewestInOrder()
    {
        var ring = new AudioRing(4);
        foreach (var s in new[] { 1f, -1f, 0f, 0.5f, 2f, -3f }) ring.Write(s);
        Assert.Equal(new short[] { 16383, 32767, -32767 }, ring.Latest(3));
        Assert.Equal(new short[] { 0, 16383, 32767, -32767 }, ring.Latest(10));
        ring.Clear();
        Assert.Empty(ring.Latest(3));
        ring.Write(0.5f);
        Assert.Equal(new short[] { 16383 }, ring.Latest(3));
    }

    // The voice buffer waits for its prefill, goes silent and refills when dry, and on
    // overflow keeps only the newest prefill samples.
    [Fact]
    public void QueuePrefillsAndDropsBacklog()
    {
        var queue = new SampleQueue(prefill: 2, maxLag: 4);
        var heard = new List<float>();
        void Take(int n) { for (int i = 0; i < n; i++) heard.Add(queue.DequeueOrSilence()); }

        queue.Enqueue(1); Take(1);
        queue.Enqueue(2); Take(3);
        queue.Enqueue(3); Take(1);
        queue.Enqueue(4); Take(2);
        foreach (var s in new float[] { 5, 6, 7, 8, 9 }) queue.Enqueue(s);
        Take(4);
        queue.Enqueue(10); queue.Enqueue(11); queue.Clear(); Take(1);
        Assert.Equal(new float[] { 0, 1, 2, 0, 0, 3, 4, 7, 8, 9, 0, 0 }, heard);
    }
}
