// Stand-in for the optional BetterEmotes plug-in: its two animator controllers (the player's with more emotes), the sign prefab and the clap sounds.
using BepInEx;
using BetterEmote.AssetScripts;
using BetterEmote.Patches;
using TMPro;
using UnityEngine;

namespace BetterEmote
{
    [BepInPlugin("BetterEmotes", "BetterEmotes", "1.5.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            // A template, like the asset it stands for: hidden and never in the world itself.
            var sign = new GameObject("Sign") { hideFlags = HideFlags.HideAndDontSave };
            sign.AddComponent<MeshRenderer>();
            var text = new GameObject("Text");
            text.transform.SetParent(sign.transform, false);
            text.AddComponent<TextMeshPro>();
            LocalPlayer.SignPrefab = sign;

            CustomAudioAnimationEvent.claps = new[] { Clap("Clap1", 0.12f), Clap("Clap2", 0.18f) };
        }

        // A short burst of noise fading out.
        static AudioClip Clap(string name, float seconds)
        {
            var samples = new float[(int)(44100 * seconds)];
            for (int i = 0; i < samples.Length; i++) samples[i] = (Random.value * 2 - 1) * (1 - (float)i / samples.Length);
            var clip = AudioClip.Create(name, samples.Length, 1, 44100, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // The controllers extend the player's own, so they are made once the round object holds those.
        void Update()
        {
            var round = StartOfRound.Instance;
            if (EmotePatch.local != null || round == null || round.localClientAnimatorController == null) return;
            EmotePatch.local = Extend(round.localClientAnimatorController, "BetterEmotes local");
            EmotePatch.others = Extend(round.otherClientsAnimatorController, "BetterEmotes others");
        }

        static RuntimeAnimatorController Extend(RuntimeAnimatorController vanilla, string name) =>
            new() { name = name, parameters = vanilla.parameters, layers = vanilla.layers };
    }
}

namespace BetterEmote.Patches
{
    public static class EmotePatch
    {
        public static RuntimeAnimatorController local;
        public static RuntimeAnimatorController others;
    }
}

namespace BetterEmote.AssetScripts
{
    public static class LocalPlayer
    {
        public static GameObject SignPrefab;
    }

    public static class CustomAudioAnimationEvent
    {
        public static AudioClip[] claps;
    }
}
