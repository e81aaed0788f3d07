// Stand-in for Unity's audio: clips with samples, sources that play them (timeSamples advances, isPlaying ends at the
// clip's end), listeners, and the mixer that hands each enabled listener's GameObject the frame's mix plus a quiet
// ambient tone through OnAudioFilterRead, as the audio thread does.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public static class AudioSettings
    {
        public static int outputSampleRate => AudioMixer.Rate;
    }

    public sealed class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        internal double position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        public int timeSamples
        {
            get => (int)position;
            set => position = value;
        }

        public void Play()
        {
            if (clip == null) return;
            if (position >= clip.samples) position = 0;
            isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            position = 0;
        }
    }

    internal static class AudioMixer
    {
        public const int Rate = 48000;
        private static double owed;
        private static long played;

        /// <summary>One frame's worth of stereo samples.</summary>
        public static void Mix(float deltaTime)
        {
            owed += deltaTime * Rate;
            var count = (int)owed;
            owed -= count;
            var data = new float[count * 2];
            for (var i = 0; i < count; i++)
            {
                // This stub adds a quiet 110 Hz tone at 0.02 amplitude to every mix, while Unity
                // hands OnAudioFilterRead only what the sources play.
                var ambient = 0.02f * MathF.Sin(2 * MathF.PI * 110f * (played + i) / Rate);
                data[i * 2] = data[i * 2 + 1] = ambient;
            }
            played += count;

            var listeners = EngineLoop.Live<AudioListener>().Where(l => l.isActiveAndEnabled).ToList();
            foreach (var source in EngineLoop.Live<AudioSource>().Where(s => s.isPlaying && s.clip != null))
            {
                var gain = source.volume * Attenuation(source, listeners.FirstOrDefault());
                var clip = source.clip;
                var step = (double)clip.frequency / Rate;
                for (var i = 0; i < count && source.isPlaying; i++)
                {
                    var at = (int)source.position;
                    if (at >= clip.samples)
                    {
                        source.Stop();
                        break;
                    }
                    // Only the clip's first channel is read, and it is copied to both output
                    // channels, whereas Unity plays every channel of a multichannel clip.
                    var sample = clip.data[at * clip.channels] * gain;
                    data[i * 2] += sample;
                    data[i * 2 + 1] += sample;
                    source.position += step;
                }
                if (source.position >= clip.samples) source.Stop();
            }

            foreach (var listener in listeners)
                foreach (var component in listener.gameObject.Components.ToList())
                    EngineLoop.Send(component, "OnAudioFilterRead", (float[])data.Clone(), 2);
        }

        private static float Attenuation(AudioSource source, AudioListener listener)
        {
            // Only Linear rolloff, measured against the first enabled listener, attenuates here,
            // and any spatialBlend above zero counts as fully 3D; Logarithmic rolloff plays at
            // full volume in this stub, unlike Unity.
            if (source.spatialBlend <= 0 || listener == null || source.rolloffMode != AudioRolloffMode.Linear) return 1f;
            var distance = Vector3.Distance(source.transform.position, listener.transform.position);
            return Math.Clamp(1f - distance / source.maxDistance, 0f, 1f);
        }
    }
}
