using System.Collections.Generic;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Every client: plays a Masked's lines as the host streams them, through an AudioSource placed
/// like a player's voice. A new line replaces one still playing.
/// </summary>
internal sealed class MimicVoice : MonoBehaviour
{
    // The host gives a line up after 30 s, and a line that stops getting pieces is dropped here.
    const float MaxSeconds = 30f;
    const float PieceTimeout = 10f;

    AudioSource source;
    int line = -1;
    int rate;
    int nextSeq;
    readonly SortedDictionary<int, (byte[] data, bool start, bool final)> waiting = new();
    // Written here, read by the clip's reader; guarded by the lock.
    readonly List<float> samples = new();
    int readAt;
    bool final, active;
    float lastPieceAt, playStartedAt;

    internal bool Speaking => source != null && source.isPlaying;

    void Awake()
    {
        // Named after the copy, so the speaker says whose voice it is.
        var mouth = new GameObject((GetComponent<MimicDisguise>()?.Name ?? name) + "'s Masked voice");
        mouth.transform.SetParent(transform, false);
        mouth.transform.localPosition = Vector3.up * 1.6f;
        source = mouth.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 50f;
        source.dopplerLevel = 0f;
    }

    /// <summary>Fades both ends of a line in place over count samples.</summary>
    internal static void Fade(float[] samples, int count)
    {
        var n = Mathf.Min(count, samples.Length / 2);
        for (var i = 0; i < n; i++)
        {
            var gain = (float)i / n;
            samples[i] *= gain;
            samples[samples.Length - 1 - i] *= gain;
        }
    }

    internal void ReceiveStream(int lineId, int seq, int sampleRate, byte[] data, bool start, bool isFinal)
    {
        if (lineId != line)
        {
            // A piece of an older line that was already replaced is dropped.
            if (lineId < line) return;
            Stop();
            line = lineId;
            rate = sampleRate;
            active = true;
        }
        lastPieceAt = Time.time;
        waiting[seq] = (data, start, isFinal);
        // Pieces are taken in seq order; a later one waits for those before it.
        while (waiting.TryGetValue(nextSeq, out var piece))
        {
            waiting.Remove(nextSeq++);
            lock (samples) samples.AddRange(AudioCodec.MuLawDecode(piece.data));
            if (piece.final) final = true;
            if (piece.start && !source.isPlaying) Play();
        }
    }

    void Play()
    {
        int length;
        lock (samples) length = final ? Mathf.Max(1, samples.Count) : (int)(rate * MaxSeconds);
        source.clip = AudioClip.Create("MimicLine" + line, length, 1, rate, true, Read);
        source.volume = Cfg.MimicVoiceVolume.Value;
        playStartedAt = Time.time;
        source.Play();
    }

    // The clip pulls what has arrived so far; silence while it waits for more.
    void Read(float[] data)
    {
        lock (samples)
        {
            for (var i = 0; i < data.Length; i++, readAt++)
                data[i] = readAt < samples.Count ? samples[readAt] : 0f;
        }
    }

    void Update()
    {
        if (!active) return;
        int count;
        lock (samples) count = samples.Count;
        // Done once a finished line has played out (or was closed before it started); dropped
        // once its pieces stop coming.
        if (final ? !source.isPlaying || (Time.time - playStartedAt) * rate >= count : Time.time - lastPieceAt > PieceTimeout)
            Stop();
    }

    void Stop()
    {
        source.Stop();
        active = false;
        waiting.Clear();
        lock (samples) samples.Clear();
        readAt = 0;
        nextSeq = 0;
        final = false;
    }
}
