/*
 * Keeps per-key voice recordings and hands back a random copy for playback. Add keeps only clips
 * of 0.6 to 8 seconds, resamples them to AudioCodec.NetRate and holds at most 30 per key. Pick
 * chooses among clips at least 30 s old and not played in the last 90 s, then marks the chosen one
 * as played.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace PlayerMimics
{
    // Recordings of what each player says, played back through their Masked.
    internal static class MimicClips
    {
        private sealed class Clip
        {
            internal float[]? Samples;
            internal float RecordedAt;
            /// <summary>
            /// -999 lets a never-played clip pass the replay gap at any Time.time.
            /// </summary>
            internal float PlayedAt = -999;
        }

        private const int PerPlayer = 30;
        private const float MinSeconds = 0.6f;
        private const float MaxSeconds = 8;
        private const float MinAge = 30;
        private const float ReplayGap = 90;

        private static readonly Dictionary<string, List<Clip>> clips = new Dictionary<string, List<Clip>>();

        internal static void Add(string key, float[] samples, int rate)
        {
            // For example, 48000 samples at 48000 Hz is 1 s and is kept, while 24000 samples at
            // that rate is 0.5 s and is dropped.
            var seconds = (float)samples.Length / rate;
            if (seconds < MinSeconds || seconds > MaxSeconds)
            {
                return;
            }
            if (!clips.TryGetValue(key, out var list))
            {
                clips[key] = list = new List<Clip>();
            }
            list.Add(new Clip { Samples = AudioCodec.Resample(samples, rate, AudioCodec.NetRate), RecordedAt = Time.time });
            // Only one clip is added per call, so removing index 0 drops the oldest clip and keeps
            // the list at PerPlayer.
            if (list.Count > PerPlayer)
            {
                list.RemoveAt(0);
            }
        }

        // Only clips old enough and not played recently qualify.
        internal static float[]? Pick(string key)
        {
            if (!clips.TryGetValue(key, out var list))
            {
                return null;
            }
            var now = Time.time;
            var usable = list.Where(c => now - c.RecordedAt >= MinAge && now - c.PlayedAt >= ReplayGap).ToList();
            if (usable.Count == 0)
            {
                return null;
            }
            var clip = usable[Random.Range(0, usable.Count)];
            clip.PlayedAt = now;
            // A copy is returned so the caller can change the samples without altering the stored
            // clip.
            return (float[])clip.Samples!.Clone();
        }

        internal static void Forget(string key)
        {
            clips.Remove(key);
        }

        internal static void Clear()
        {
            clips.Clear();
        }
    }
}
