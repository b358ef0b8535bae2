using System;
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Every peer: sends what the local player says on voice chat to the host, one utterance from
/// when they start speaking to when they stop, while they allowed it and the host wants voices.
/// </summary>
internal sealed class VoiceCapture : MonoBehaviour, IMicrophoneSubscriber
{
    DissonanceComms comms;
    // Filled by the microphone, which may run off the main thread.
    readonly List<float> heard = new();
    int rate;
    bool speaking;
    int utterance;

    static bool Wanted => Cfg.VoiceConsent.Value == ConsentChoice.Allow && ModNetwork.HostWantsVoice && ModNetwork.Instance != null;

    void Update()
    {
        var now = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : null;
        if (now != comms)
        {
            comms = now;
            if (comms != null) comms.SubscribeToRecordedAudio(this);
        }

        var talking = comms != null && comms.FindPlayer(comms.LocalPlayerName)?.IsSpeaking == true;
        if (speaking && !talking) Send();
        // Sound from before the player started speaking isn't part of the utterance.
        else if (!talking) Reset();
        speaking = talking;
    }

    public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
    {
        if (!Wanted) return;
        lock (heard)
        {
            rate = format.SampleRate;
            heard.AddRange(buffer);
        }
    }

    public void Reset()
    {
        lock (heard) heard.Clear();
    }

    void Send()
    {
        float[] samples;
        lock (heard)
        {
            samples = heard.ToArray();
            heard.Clear();
        }
        if (samples.Length == 0 || !Wanted) return;

        var chunks = AudioCodec.Chunk(AudioCodec.MuLawEncode(AudioCodec.Resample(samples, rate, AudioCodec.NetRate)));
        var id = utterance++;
        for (var i = 0; i < chunks.Length; i++)
            ModNetwork.Instance.VoiceChunkServerRpc(id, i, chunks.Length, AudioCodec.NetRate, chunks[i]);
    }
}
