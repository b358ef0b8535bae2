// Stand-in for the optional TooManyEmotes plug-in: a list of emotes, an emote controller per player and per Masked that plays and stops them, and Masked that emote at random now and then.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using TooManyEmotes.Patches;
using UnityEngine;

namespace TooManyEmotes
{
    [BepInPlugin("FlipMods.TooManyEmotes", "TooManyEmotes", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            // This stub registers six fixed emotes by hand, while the real TooManyEmotes loads its
            // much larger emote list from its own asset bundles.
            EmotesManager.allUnlockableEmotes.AddRange(new[]
            {
                new UnlockableEmote { emoteName = "Wave", duration = 2f },
                new UnlockableEmote { emoteName = "Dab", duration = 1.5f },
                new UnlockableEmote { emoteName = "Breakdance", duration = 4f, loopable = true },
                new UnlockableEmote { emoteName = "Macarena", duration = 6f, loopable = true },
                new UnlockableEmote { emoteName = "Sit Down", duration = 1f, isPose = true },
                new UnlockableEmote { emoteName = "Air Guitar", duration = 3f, requiresHeldProp = true },
            });
            for (int i = 0; i < EmotesManager.allUnlockableEmotes.Count; i++) EmotesManager.allUnlockableEmotes[i].emoteId = i;
            // The last emote stays locked.
            SessionManager.unlockedEmotes.AddRange(EmotesManager.allUnlockableEmotes.GetRange(0, EmotesManager.allUnlockableEmotes.Count - 1));
        }

        // Gives every player and Masked a controller once it appears, then runs each Masked's update.
        void Update()
        {
            foreach (var player in FindObjectsOfType<PlayerControllerB>())
                if (!EmoteControllerPlayer.allPlayerEmoteControllers.ContainsKey(player)) player.gameObject.AddComponent<EmoteControllerPlayer>();
            foreach (var masked in FindObjectsOfType<MaskedPlayerEnemy>())
            {
                if (!EmoteControllerMaskedEnemy.allMaskedEnemyEmoteControllers.ContainsKey(masked)) masked.gameObject.AddComponent<EmoteControllerMaskedEnemy>();
                MaskedEnemyPatcher.OnUpdate(masked);
            }
        }
    }

    public class UnlockableEmote
    {
        public int emoteId;
        public string emoteName;
        public float duration;
        public bool requiresHeldProp;
        public bool isPose;
        public bool loopable { get; set; }
    }

    public static class EmotesManager
    {
        public static List<UnlockableEmote> allUnlockableEmotes = new();
    }

    public static class SessionManager
    {
        // Unlocks are shared by the whole crew.
        public static List<UnlockableEmote> unlockedEmotes = new();

        public static List<UnlockableEmote> GetUnlockedEmotes(string username) => unlockedEmotes;
    }

    public class EmoteController : MonoBehaviour
    {
        public bool initialized;
        public Animator animator;
        public bool isPerformingEmote;
        public UnlockableEmote performingEmote;
        float startTime;
        int stateBefore;

        public float currentAnimationTimeNormalized => isPerformingEmote ? (Time.time - startTime) / performingEmote.duration : 0;

        protected virtual string Who => name;

        public virtual bool CanPerformEmote() => initialized && animator != null && animator.enabled;

        public bool PerformEmote(UnlockableEmote emote, int overrideEmoteId = -1, bool doNotTriggerAudio = false)
        {
            if (!CanPerformEmote()) return false;
            if (!isPerformingEmote) stateBefore = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            isPerformingEmote = true;
            performingEmote = emote;
            startTime = Time.time;
            animator.CrossFadeInFixedTime(overrideEmoteId >= 0 ? overrideEmoteId : emote.emoteId, 0.2f, 0);
            Console.Out.WriteLine($"[emotes] {Who} performs {emote.emoteName}");
            return true;
        }

        public void StopPerformingEmote()
        {
            isPerformingEmote = false;
            performingEmote = null;
            if (animator != null) animator.CrossFadeInFixedTime(stateBefore, 0.2f, 0);
        }

        // A one-shot emote ends when its animation has played through; loops and poses go on.
        public virtual bool CheckIfShouldStopEmoting() =>
            performingEmote == null || !performingEmote.loopable && !performingEmote.isPose && currentAnimationTimeNormalized >= 1;

        void Update()
        {
            if (isPerformingEmote && CheckIfShouldStopEmoting()) StopPerformingEmote();
        }
    }

    public class EmoteControllerPlayer : EmoteController
    {
        public static Dictionary<PlayerControllerB, EmoteControllerPlayer> allPlayerEmoteControllers = new();

        public PlayerControllerB playerController;

        protected override string Who => playerController.playerUsername;

        void Awake()
        {
            playerController = GetComponent<PlayerControllerB>();
            animator = playerController.playerBodyAnimator;
            initialized = true;
            allPlayerEmoteControllers[playerController] = this;
        }
    }

    public class EmoteControllerMaskedEnemy : EmoteController
    {
        public static Dictionary<MaskedPlayerEnemy, EmoteControllerMaskedEnemy> allMaskedEnemyEmoteControllers = new();

        public MaskedPlayerEnemy maskedEnemy;

        protected override string Who => $"Masked #{maskedEnemy.thisEnemyIndex}";
        // A Masked emotes only standing still, and walking off ends its emote.
        bool Moving => maskedEnemy.agent != null && maskedEnemy.agent.velocity.sqrMagnitude > 0.01f;

        void Awake()
        {
            maskedEnemy = GetComponent<MaskedPlayerEnemy>();
            animator = maskedEnemy.creatureAnimator;
            initialized = true;
            allMaskedEnemyEmoteControllers[maskedEnemy] = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanPerformEmote() => base.CanPerformEmote() && !maskedEnemy.isEnemyDead && !maskedEnemy.inKillAnimation && !Moving;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckIfShouldStopEmoting() => base.CheckIfShouldStopEmoting() || maskedEnemy.isEnemyDead || maskedEnemy.inKillAnimation || Moving;
    }
}

namespace TooManyEmotes.Patches
{
    public static class MaskedEnemyPatcher
    {
        // Runs each frame for each Masked: one that isn't emoting starts a random emote about every 20 seconds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnUpdate(MaskedPlayerEnemy __instance)
        {
            if (!EmoteControllerMaskedEnemy.allMaskedEnemyEmoteControllers.TryGetValue(__instance, out var controller)
                || controller.isPerformingEmote || UnityEngine.Random.value >= Time.deltaTime / 20f) return;
            var emotes = EmotesManager.allUnlockableEmotes.FindAll(e => !e.requiresHeldProp);
            if (emotes.Count > 0) controller.PerformEmote(emotes[UnityEngine.Random.Range(0, emotes.Count)]);
        }
    }
}
