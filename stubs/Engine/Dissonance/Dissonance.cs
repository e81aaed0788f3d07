// Stand-in for Dissonance voice chat: DissonanceComms (the local player's voice state and the recorded-audio
// subscribers), VoicePlayerState and IMicrophoneSubscriber. The microphone "speaks" while StandInSpeaking is set
// (the stand-in game's `talk on`): each frame the subscribers get a voice-like tone at 48000 Hz mono.
using System;
using System.Collections.Generic;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace Dissonance
{
    using Dissonance.Audio.Capture;

    public sealed class VoicePlayerState
    {
        internal VoicePlayerState(string name) => Name = name;

        public string Name { get; }
        public bool IsSpeaking { get; internal set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        private const int Rate = 48000;
        private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

        private readonly List<IMicrophoneSubscriber> subscribers = new();
        private VoicePlayerState local;
        private double owed;
        private long sample;

        public string LocalPlayerName { get; set; }

        /// <summary>Stand-in only: whether the local player is talking into the microphone.</summary>
        public bool StandInSpeaking { get; set; }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);

        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Remove(listener);

        public VoicePlayerState FindPlayer(string playerId)
        {
            if (playerId == null || playerId != LocalPlayerName) return null;
            if (local == null || local.Name != playerId) local = new VoicePlayerState(playerId);
            return local;
        }

        private void Update()
        {
            if (local != null) local.IsSpeaking = StandInSpeaking;
            if (!StandInSpeaking)
            {
                owed = 0;
                return;
            }

            owed += Time.deltaTime * Rate;
            int count = (int)owed;
            owed -= count;
            var buffer = new float[count];
            for (int i = 0; i < count; i++, sample++)
            {
                // A 220 Hz hum whose loudness wobbles like syllables.
                double t = (double)sample / Rate;
                buffer[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 220 * t) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 3 * t)));
            }
            foreach (var subscriber in subscribers.ToArray()) subscriber.ReceiveMicrophoneData(new ArraySegment<float>(buffer), Format);
        }
    }
}
