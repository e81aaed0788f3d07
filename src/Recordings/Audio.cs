using System;
using Dissonance;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Multipla.Recordings;

// Linear resampling, downmixed to mono. Both streams are saved at 16 kHz mono.
internal sealed class Resampler(int fromRate, int toRate)
{
    // Source samples per output sample.
    private readonly double step = (double)fromRate / toRate;
    /// <summary>
    /// Where the next output sample falls between previous and the current input frame, in input
    /// samples. It carries over between calls, so consecutive buffers join without a gap.
    /// </summary>
    private double position;
    private float previous;

    public void Process(float[] data, int offset, int count, int channels, Action<float> output)
    {
        // A trailing partial frame, when count is not a multiple of channels, is dropped.
        for (var i = offset; i + channels <= offset + count; i += channels)
        {
            var sample = 0f;
            for (var channel = 0; channel < channels; channel++)
            {
                sample += data[i + channel];
            }

            sample /= channels;
            // Going from 48 kHz to 16 kHz the step is 3, so one output is emitted for every third
            // input frame. Upsampling emits several outputs per frame.
            while (position < 1)
            {
                output(previous + (sample - previous) * (float)position);
                position += step;
            }

            // Moves the origin to the current frame, which becomes previous.
            position--;
            previous = sample;
        }
    }
}

// The last stretch of sound, at the rate the file saves it in. The audio thread
// writes here; callers hold a lock.
internal sealed class AudioRing(int capacity)
{
    private readonly short[] buffer = new short[capacity];
    private long written;

    public void Write(float sample)
    {
        var clamped = Math.Max(-1f, Math.Min(1f, sample));
        // Once the ring is full, the index wraps and overwrites the oldest sample.
        buffer[written % buffer.Length] = (short)(clamped * 32767);
        written++;
    }

    // The last count samples (or those written since the last Clear), in the
    // order they were written.
    public short[] Latest(int count)
    {
        // Never more than the capacity, nor more than has been written since the last Clear.
        var length = (int)Math.Min(Math.Min(count, buffer.Length), written);
        var result = new short[length];
        for (var i = 0; i < length; i++)
        {
            // With capacity 4, 6 written and a count of 3, this reads slots 3, 0 and 1.
            result[i] = buffer[(written - length + i) % buffer.Length];
        }

        return result;
    }

    // Forgets everything written so far.
    public void Clear() => written = 0;
}

// A jitter buffer for the microphone: it starts playing once prefill samples are
// in, and goes silent and fills up again when it runs dry.
internal sealed class SampleQueue(int prefill, int maxLag)
{
    private readonly float[] buffer = new float[maxLag];
    private readonly int prefill = prefill;
    private long head;
    private long tail;
    private bool primed;
    private int Count => (int)(tail - head);

    // On overflow the backlog drops back to prefill samples.
    public void Enqueue(float sample)
    {
        // When full, the oldest samples are skipped so that only prefill remain, cutting the lag
        // back to 60 ms while keeping the newest samples.
        if (Count == buffer.Length)
        {
            head = tail - prefill;
        }

        buffer[tail % buffer.Length] = sample;
        tail++;
    }

    public float DequeueOrSilence()
    {
        // Playback waits for prefill samples, so short gaps between packets do not stutter.
        if (!primed && Count >= prefill)
        {
            primed = true;
        }

        if (!primed)
        {
            return 0;
        }

        // Running dry unprimes the queue, so it waits for a full prefill again.
        if (Count == 0)
        {
            primed = false;
            return 0;
        }

        return buffer[head++ % buffer.Length];
    }

    public void Clear()
    {
        // Drops the backlog without touching the buffer contents.
        head = tail;
        primed = false;
    }
}

// Taps what comes out of the speakers (the listener's OnAudioFilterRead) and
// what the microphone sends (Dissonance's recorded audio), both resampled to
// 16 kHz mono. The voice is paced by the listener: one voice sample is taken
// from the queue for every heard sample.
internal sealed class AudioTap : MonoBehaviour, IMicrophoneSubscriber
{
    private Resampler listenerResampler = null!;
    private Resampler? voiceResampler;
    private int voiceRate;
    private Action<float> writeHeard = null!;
    private Action<float> writeVoice = null!;
    private long lastWrite;

    // The microphone's jitter buffer: 60 ms of prefill, at most 150 ms of backlog.
    private const float VoicePrefillSeconds = 0.06f;
    private const float VoiceMaxLagSeconds = 0.15f;
    /// <summary>
    /// That is 960 and 2400 samples at 16 kHz.
    /// </summary>
    private readonly SampleQueue voiceQueue = new((int)(VoicePrefillSeconds * RecordingRules.AudioSampleRate), (int)(VoiceMaxLagSeconds * RecordingRules.AudioSampleRate));
    // MaxKeptSeconds, 122 seconds, at 16 kHz.
    private readonly AudioRing heard = new((int)(RecordingRules.AudioSampleRate * RecordingRules.MaxKeptSeconds));
    /// <summary>
    /// Both rings get exactly one write per heard sample and are cleared together, so Latest
    /// returns two streams of equal length that end at the same moment.
    /// </summary>
    private readonly AudioRing voice = new((int)(RecordingRules.AudioSampleRate * RecordingRules.MaxKeptSeconds));

    // Guards the rings and the resamplers between the audio threads and the
    // game thread.
    private readonly object gate = new();
    private DissonanceComms comms = null!;
    private VoicePlayerState? self;
    /// <summary>
    /// Volatile because the game thread sets these and the audio threads read them without the
    /// lock.
    /// </summary>
    private volatile bool recording;
    private volatile bool transmitting;

    // One tap per listener, reused if already there.
    public static AudioTap AttachTo(AudioListener listener)
    {
        var tap = listener.GetComponent<AudioTap>();
        return tap != null ? tap : listener.gameObject.AddComponent<AudioTap>();
    }

    // Starting a recording clears what was heard and said before it.
    public bool Recording
    {
        set
        {
            // Clears only on the off-to-on edge; setting true again while recording keeps the
            // buffers.
            if (value && !recording)
            {
                lock (gate)
                {
                    heard.Clear();
                    voice.Clear();
                    voiceQueue.Clear();
                }
            }

            recording = value;
        }
    }

    // The last seconds of both streams, and the Stopwatch timestamp of the last
    // write from the listener.
    public (short[] Heard, short[] Voice, long LastWriteTimestamp) Latest(float seconds)
    {
        var count = (int)(seconds * RecordingRules.AudioSampleRate);
        lock (gate)
        {
            // Taken under one lock, so both streams and the timestamp come from the same moment.
            return (heard.Latest(count), voice.Latest(count), lastWrite);
        }
    }

    private void Awake()
    {
        listenerResampler = new Resampler(AudioSettings.outputSampleRate, RecordingRules.AudioSampleRate);
        writeHeard = sample =>
        {
            heard.Write(sample);
            // Pulling one voice sample per heard sample keeps the voice paced by the listener,
            // with silence when the queue is empty.
            voice.Write(voiceQueue.DequeueOrSilence());
        };
        writeVoice = sample => voiceQueue.Enqueue(sample);
        // StartOfRound must already exist when the tap is added.
        comms = StartOfRound.Instance.voiceChatModule;
        comms.SubscribeToRecordedAudio(this);
    }

    private void Update()
    {
        // Found late, once Dissonance knows the local player.
        self ??= comms.FindPlayer(comms.LocalPlayerName);
        // Until the local player is found this stays false, and microphone data is ignored.
        transmitting = self?.IsSpeaking == true;
    }

    private void OnDestroy()
    {
        if (comms != null)
        {
            comms.UnsubscribeFromRecordedAudio(this);
        }
    }

    // Unity's audio thread.
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (!recording)
        {
            return;
        }

        lock (gate)
        {
            listenerResampler.Process(data, 0, data.Length, channels, writeHeard);
            lastWrite = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }

    // Dissonance's audio thread; taken only while the local player is speaking.
    public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
    {
        if (!recording || !transmitting)
        {
            return;
        }

        lock (gate)
        {
            // A rate change, or a Reset, builds a fresh resampler.
            if (voiceResampler == null || voiceRate != format.SampleRate)
            {
                voiceRate = format.SampleRate;
                voiceResampler = new Resampler(voiceRate, RecordingRules.AudioSampleRate);
            }

            // Voice goes into the jitter queue rather than a ring; the listener drains it.
            voiceResampler.Process(buffer.Array!, buffer.Offset, buffer.Count, format.Channels, writeVoice);
        }
    }

    // Drops the queued voice and the resampling state, so the next packet does
    // not mix with the old one's leftover.
    public void Reset()
    {
        lock (gate)
        {
            voiceQueue.Clear();
            voiceResampler = null;
        }
    }
}
