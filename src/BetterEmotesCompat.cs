/*
 * Reads static fields of the BetterEmotes mod by reflection the first time any accessor runs, and
 * returns its animator controllers, sign prefab and clap clips, or null when the mod or a field is
 * absent. It also maps emote names to numbers, and without the mod only the base game's two emotes
 * get one.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics
{
    // Borrows BetterEmotes' animator controllers, sign prefab and clap sounds by reflection when that mod is installed.
    internal static class BetterEmotesCompat
    {
        private static bool looked;
        private static FieldInfo localField, othersField, signPrefabField, clapsField;

        /// <summary>
        /// True when either plugin key is loaded.
        /// </summary>
        internal static bool Installed => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("BestEmotes")
                                          || BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("BetterEmotes");

        private static void Look()
        {
            // The flag is set before the lookup, so a failed lookup is never retried and the
            // fields stay null.
            if (looked) return;
            looked = true;
            if (!Installed) return;
            try
            {
                var patch = AccessTools.TypeByName("BetterEmote.Patches.EmotePatch");
                localField = AccessTools.Field(patch, "local");
                othersField = AccessTools.Field(patch, "others");
                var player = AccessTools.TypeByName("BetterEmote.AssetScripts.LocalPlayer");
                signPrefabField = AccessTools.Field(player, "SignPrefab");
                clapsField = AccessTools.Field(AccessTools.TypeByName("BetterEmote.AssetScripts.CustomAudioAnimationEvent"), "claps");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BetterEmotes is installed but its emotes couldn't be found: " + e.Message);
            }
        }

        /// <summary>
        /// Each accessor runs the one-time lookup first, and a field that wasn't found yields null
        /// through the null-conditional.
        /// </summary>
        internal static RuntimeAnimatorController LocalController { get { Look(); return localField?.GetValue(null) as RuntimeAnimatorController; } }
        internal static RuntimeAnimatorController OthersController { get { Look(); return othersField?.GetValue(null) as RuntimeAnimatorController; } }
        internal static GameObject SignPrefab { get { Look(); return signPrefabField?.GetValue(null) as GameObject; } }

        internal static AudioClip RandomClap()
        {
            Look();
            var clips = clapsField?.GetValue(null) as AudioClip[];
            // The integer Range excludes its upper bound, so every index can be picked.
            return clips != null && clips.Length > 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
        }

        // 0 is none; 1 and 2 are the base game's two emotes; 3 to 10 are BetterEmotes' own.
        internal static readonly string[] EmoteNames = { "", "dance", "point", "middle_finger", "clap", "shy", "griddy", "twerk", "salute", "prisyadka", "sign" };

        internal static int EmoteNumber(string name)
        {
            var index = Array.IndexOf(EmoteNames, name);
            // IndexOf gives -1 for unknown names and 0 for the empty entry, and both map to 0,
            // meaning none.
            if (index <= 0) return 0;
            if (index > 2 && !Installed) return 0; // on its own it only knows how to play the base game's two
            return index;
        }

        internal static string[] Available()
        {
            if (!Installed) return new[] { "dance", "point" };
            // Skips the empty entry at index 0.
            return EmoteNames[1..];
        }

        /// <summary>
        /// Index of "sign" in EmoteNames.
        /// </summary>
        internal const int Sign = 10;
    }
}
