/*
 * Turns a Recording into one byte array and back: a header (magic number, format version, the
 * RecordingInfo fields and the UTC ticks), then each video frame as its time, length and JPEG
 * bytes, then the sample rate, one sample count and the game sound followed by the voice as 16-bit
 * samples. Read loads the whole recording into memory. ReadLayout instead walks an open stream and
 * notes where each frame lies, and ReadFrame later seeks back to one of those places. ReadInfo
 * reads only the header, and each reader reports a short or malformed file as
 * InvalidDataException.
 */
namespace Multipla.Recordings;

using System;
using System.IO;
using System.Text;

internal static class RecordingFile
{
    /// <summary>
    /// Every write uses this version; reading also accepts GameSoundOnlyVersion, whose files hold a
    /// single sample block.
    /// </summary>
    private const byte Version = 2;
    // The earlier recordings ended without the player's own voice.
    private const byte GameSoundOnlyVersion = 1;

    /// <summary>
    /// A file that does not start with this value is rejected before anything else in it is read.
    /// </summary>
    private const uint Magic = 0x524B434C; // "LCKR"

    public const string Extension = ".lckrec";

    public static byte[] Write(Recording recording)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the writer is disposed at the end of this
        // block, and that disposal flushes the writer before ToArray copies the bytes out.
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            writer.Write(Magic);
            writer.Write(Version);

            var info = recording.Info;
            writer.Write(info.Player);
            writer.Write(info.Moon);
            writer.Write(info.Day);
            writer.Write(info.Cause);
            // Only the ticks are stored, and ReadHeader rebuilds the time with the UTC kind.
            writer.Write(info.RecordedAtUtc.Ticks);

            // The count comes first, so a reader knows how many time, length and bytes triples
            // follow.
            writer.Write(recording.Frames.Count);
            foreach (var frame in recording.Frames)
            {
                writer.Write(frame.TimeMs);
                writer.Write(frame.Jpeg.Length);
                writer.Write(frame.Jpeg);
            }

            // Only one sample count is written, so the reader takes both sample blocks to be that
            // long; an empty voice becomes that many zero samples, so a version 2 file always
            // holds two blocks of equal size.
            writer.Write(recording.SampleRate);
            writer.Write(recording.GameSound.Length);
            WriteSamples(writer, recording.GameSound);
            // Older recordings kept only the part of the sound the game played.
            WriteSamples(writer, recording.Voice.Length == 0 ? new short[recording.GameSound.Length] : recording.Voice);
        }
        return ms.ToArray();
    }

    public static Recording Read(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        var header = ReadHeader(reader);
        var info = header.Info;
        var version = header.Version;

        try
        {
            // Count rejects a negative count, or one larger than the whole file, before the array
            // is allocated.
            var frames = new VideoFrame[Count(reader)];
            for (var i = 0; i < frames.Length; i++)
            {
                var timeMs = reader.ReadInt32();
                frames[i] = new VideoFrame(timeMs, ReadExactly(reader, Count(reader)));
            }

            var sampleRate = SampleRate(reader);
            var samples = Count(reader);
            var gameSound = ReadSamples(reader, samples);
            // A version 1 file ends after the game sound, so its voice comes back empty instead of
            // being read past the end.
            var voice = version == GameSoundOnlyVersion ? Array.Empty<short>() : ReadSamples(reader, samples);

            return new Recording(info, frames, sampleRate, gameSound, voice);
        }
        catch (EndOfStreamException e)
        {
            // A short body shows up either as EndOfStreamException from the primitive reads or
            // through the check in ReadExactly; both end in the same message.
            throw new InvalidDataException("Recording is cut off.", e);
        }
    }

    // Everything but the frames and the samples is read, so that a frame is fetched the moment it is due to be seen and the sound the moment the player turns it on.
    public static RecordingLayout ReadLayout(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        var header = ReadHeader(reader);
        var info = header.Info;
        var version = header.Version;

        try
        {
            var frames = new FrameSpan[Count(reader)];
            for (var i = 0; i < frames.Length; i++)
            {
                var timeMs = reader.ReadInt32();
                var length = Count(reader);
                // The offset is taken after the length has been read, so it points at the first
                // JPEG byte, which is where ReadFrame seeks to.
                frames[i] = new FrameSpan(timeMs, stream.Position, length);
                Skip(stream, length);
            }

            var sampleRate = SampleRate(reader);
            var samples = Count(reader);
            // Each sample is two bytes: 48000 samples skip 192000 bytes in a version 2 file, which
            // holds two blocks, and 96000 bytes in a version 1 file.
            Skip(stream, samples * 2L * (version == GameSoundOnlyVersion ? 1 : 2));

            // With no frames, the duration rests on the sound alone.
            return new RecordingLayout(info, frames,
                Duration(frames.Length == 0 ? 0 : frames[^1].TimeMs, samples, sampleRate));
        }
        catch (EndOfStreamException e)
        {
            throw new InvalidDataException("Recording is cut off.", e);
        }
    }

    /// <summary>
    /// Reads one frame's bytes from the stream that ReadLayout was given, after moving to the
    /// offset it recorded; the stream is left open for the next frame.
    /// </summary>
    public static byte[] ReadFrame(Stream stream, FrameSpan frame)
    {
        stream.Position = frame.Offset;
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        return ReadExactly(reader, frame.Length);
    }

    // The recording ends when the last frame of the film does or when the sound does, whichever comes later.
    public static int Duration(int lastFrameMs, long samples, int sampleRate) =>
        Math.Max(lastFrameMs, (int)(samples * 1000 / sampleRate));

    /// <summary>
    /// Reads only the header and leaves the stream open; RecordingFolder lists files this way
    /// without loading their frames or samples.
    /// </summary>
    public static RecordingInfo ReadInfo(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        return ReadHeader(reader).Info;
    }

    private static (RecordingInfo Info, byte Version) ReadHeader(BinaryReader reader)
    {
        try
        {
            if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Not a Multipla recording.");

            var version = reader.ReadByte();
            if (version != Version && version != GameSoundOnlyVersion)
                    throw new InvalidDataException(
                        $"Recording format {version}, this version of the mod reads {GameSoundOnlyVersion} and {Version}.");

            // The fields come back in the order Write put them: player, moon, day, cause, then the
            // ticks.
            var info = new RecordingInfo(
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadInt32(),
                reader.ReadString(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc));

            return (info, version);
        }
        catch (EndOfStreamException e)
        {
            throw new InvalidDataException("Recording header is cut off.", e);
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
        {
            // ReadString throws FormatException on a bad length prefix, and the DateTime
            // constructor throws ArgumentOutOfRangeException on ticks outside its range; both mean
            // the header bytes are wrong.
            throw new InvalidDataException("Recording header is broken: " + e.Message, e);
        }
    }

    private static int Count(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // No count of frames, bytes or samples can be larger than the stream's total byte length,
        // so this bound stops a corrupt value from allocating a huge array before the reads would
        // fail.
        if (count < 0 || count > reader.BaseStream.Length)
            throw new InvalidDataException($"Recording has an impossible length {count}.");
        return count;
    }

    private static int SampleRate(BinaryReader reader)
    {
        var rate = reader.ReadInt32();
        // Zero would divide by zero in Duration.
        if (rate <= 0) throw new InvalidDataException($"Recording has an impossible sample rate {rate}.");
        return rate;
    }

    private static void Skip(Stream stream, long count)
    {
        // A seek past the end does not throw on its own, so the remaining length is checked first.
        if (stream.Length - stream.Position < count) throw new InvalidDataException("Recording is cut off.");
        stream.Seek(count, SeekOrigin.Current);
    }

    private static void WriteSamples(BinaryWriter writer, short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        // BlockCopy copies the samples' memory as it is, so the bytes are in the machine's byte
        // order, and ReadSamples copies them back the same way.
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        writer.Write(bytes);
    }

    private static short[] ReadSamples(BinaryReader reader, int count)
    {
        var samples = new short[count];
        Buffer.BlockCopy(ReadExactly(reader, count * 2), 0, samples, 0, count * 2);
        return samples;
    }

    // The header said how much there is to follow, so a cut-off file is one the rest would fail on anyway with a message no one could explain.
    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing.
        if (bytes.Length != count) throw new InvalidDataException("Recording is cut off.");
        return bytes;
    }
}
