using System;
using System.Collections.Generic;

namespace Multipla.Recordings
{
    /// <summary>Who was recorded, where, on which day, how it ended and when.</summary>
    internal sealed record RecordingInfo(string Player, string Moon, int Day, string Cause, DateTime RecordedAtUtc);

    /// <summary>One picture of a recording and its time from the start.</summary>
    internal readonly record struct VideoFrame(int TimeMs, byte[] Jpeg);

    /// <summary>A whole recording: its pictures, the game sound and, if any, the voice over it.</summary>
    internal sealed record Recording(RecordingInfo Info, IReadOnlyList<VideoFrame> Frames, int SampleRate, short[] GameSound, short[] Voice)
    {
        /// <summary>
        /// The voice must be empty or exactly as long as the game sound. Checking it here lets
        /// MixedSound index both arrays with the voice's indices.
        /// </summary>
        public short[] Voice { get; } = Voice.Length != 0 && Voice.Length != GameSound.Length
            ? throw new ArgumentException($"The voice has {Voice.Length} samples, the game sound {GameSound.Length}.", nameof(Voice))
            : Voice;

        /// <summary>
        /// With no frames, the picture time counts as 0.
        /// </summary>
        public int DurationMs => RecordingFile.Duration(Frames.Count == 0 ? 0 : Frames[Frames.Count - 1].TimeMs, GameSound.Length, SampleRate);

        /// <summary>The game sound with the voice added, clipped to the sample range.</summary>
        public short[] MixedSound()
        {
            // The sound is cloned so GameSound itself is never changed. With no voice, the copy is
            // returned unchanged.
            var mixed = (short[])GameSound.Clone();
            for (var i = 0; i < Voice.Length; i++)
                mixed[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, GameSound[i] + Voice[i]));
            return mixed;
        }
    }

    /// <summary>Where one picture lies in a recording file.</summary>
    internal readonly record struct FrameSpan(int TimeMs, long Offset, int Length);

    /// <summary>A recording file's description and where its pictures lie, without reading them.</summary>
    internal sealed record RecordingLayout(RecordingInfo Info, IReadOnlyList<FrameSpan> Frames, int DurationMs);
}
