// Stand-in for the game engine's audio: AudioSource and AudioClip hold their settings and samples; the stand-in speaker prints one line when a clip starts to play (not for one-shots).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AnimationCurve { }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null);

        // The reader callback is kept by the real engine to pull streamed samples; the stand-in never plays sound, so it isn't called.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AnimationCurve rolloffCurve;
        float startedAt;
        bool playing;

        public AudioClip clip;
        public float volume = 1;
        public float pitch = 1;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1;
        public float maxDistance = 500;
        public float dopplerLevel = 1;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        // Playing until the clip's length at its pitch has passed on the simulated clock.
        public bool isPlaying => playing && clip != null && (loop || Time.time - startedAt < clip.length / Math.Max(Math.Abs(pitch), 0.01f));

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.time;
            Console.WriteLine(FormattableString.Invariant($"[speaker] {gameObject.name}: plays {clip.name} ({clip.length:0.00} s)"));
        }

        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => type == AudioSourceCurveType.CustomRolloff ? rolloffCurve : null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
