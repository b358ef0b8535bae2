// Stand-in for the voice chat library: the comms object says who is speaking and hands the local microphone's samples (given through Speak) to its subscribers in 20 ms pieces.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; internal set; }
        public bool IsSpeaking { get; internal set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        readonly VoicePlayerState local = new VoicePlayerState();
        readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();
        readonly Queue<(float[] samples, int rate)> queued = new Queue<(float[], int)>();
        int offset;
        float owed;

        public string LocalPlayerName
        {
            get => local.Name;
            set => local.Name = value;
        }

        public VoicePlayerState FindPlayer(string playerId) => playerId == local.Name ? local : null;

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);

        // The local player says these samples into the microphone; they go out over the next frames.
        public void Speak(float[] samples, int sampleRate)
        {
            queued.Enqueue((samples, sampleRate));
            local.IsSpeaking = true;
        }

        // Hands out as many 20 ms pieces as the frame's time covers.
        private void Update()
        {
            if (queued.Count == 0) return;
            owed += Time.deltaTime;
            while (queued.Count > 0 && owed >= 0.02f)
            {
                var (samples, rate) = queued.Peek();
                int count = Math.Min(rate / 50, samples.Length - offset);
                var piece = new ArraySegment<float>(samples, offset, count);
                foreach (var subscriber in subscribers.ToArray())
                    subscriber.ReceiveMicrophoneData(piece, new WaveFormat(rate, 1));
                owed -= 0.02f;
                offset += count;
                if (offset < samples.Length) continue;
                queued.Dequeue();
                offset = 0;
            }
            if (queued.Count > 0) return;
            owed = 0f;
            local.IsSpeaking = false;
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace NAudio.Wave
{
    public class WaveFormat
    {
        public int SampleRate { get; }
        public int Channels { get; }

        public WaveFormat(int rate, int channels)
        {
            SampleRate = rate;
            Channels = channels;
        }
    }
}
