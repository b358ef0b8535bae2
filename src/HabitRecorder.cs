using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Records how each player actually moves and what they do in different situations:
/// walking alone outdoors, moving with the group, near loot, while talking.
/// The clips are kept per player and per situation, so a disguise can play back
/// how its copied player really walked, turned and crouched.
/// </summary>
internal static class HabitRecorder
{
    internal const float SampleRate = 10f;
    private const int ClipFrames = 30;      // a clip is capped at ~3 s
    private const int MinFrames = 15;       // don't bother keeping a 1.5 s scrap
    private const int MaxClipsPerSituation = 16;

    /// <summary>
    /// A recorded stretch of one player's behaviour in a single situation. Clips are kept
    /// per situation rather than in one blended bucket, so a clip never mixes two
    /// situations or two players.
    /// </summary>
    internal sealed class Clip
    {
        public Situation Situation;
        public Frame[] Frames = Array.Empty<Frame>();
    }
    private static readonly Dictionary<string, Dictionary<Situation, List<Clip>>> books = new();
    private static readonly Dictionary<PlayerControllerB, Recording> live = new();

    internal const float MovingSpeed = 1.2f; // above this, the player counts as moving

    [Flags]
    internal enum Situation
    {
        None = 0,
        Moving = 1,       // not standing still
        Inside = 2,
        Group = 4,        // another player within a few metres
        Loot = 8,         // scrap within reach
        Talking = 16,     // Dissonance voice activity
    }

    internal struct Frame
    {
        public float Yaw;          // turn relative to the way they were travelling, degrees
        public float Pitch;        // head pitch, degrees, + is up
        public bool Crouch;
        public bool Sprint;
        public bool Jump;
        public bool AtPlayer;      // looking at another player or a disguise at the time
    }

    private sealed class Recording
    {
        public Situation Situation;
        public float BaseYaw;
        public Vector3 LastPos, Velocity;
        public readonly List<Frame> Frames = new();
        public bool Jumped;
    }

    // how close each player usually walks to the nearest other player, learned while playing
    private static readonly Dictionary<string, (float Metres, int Samples)> spacing = new();

    private static float nextSample, lastSample;

    private static readonly List<GrabbableObject> scrap = new();
    private static float nextScrapRefresh;
    private static StartOfRound hooked;

    internal static void Clear()
    {
        books.Clear();
        live.Clear();
        spacing.Clear();
        scrap.Clear();
        // With this cleared, the next sample hooks the jump event again.
        hooked = null;
    }

    // sampled at a fixed rate, not every frame
    internal static void Sample()
    {
        var round = StartOfRound.Instance;
        if (!Cfg.CopyHabits.Value || round == null || round.inShipPhase)
        {
            // Unfinished recordings are dropped here without being stored.
            live.Clear();
            return;
        }
        // The jump listener is added once per round object. Adding it on every sample would stack
        // listeners.
        if (hooked != round)
        {
            hooked = round;
            round.PlayerJumpEvent.AddListener(OnJump);
        }
        if (Time.time < nextSample) return;
        // The gap since the last sample is clamped so that a stall can't shrink the velocity to
        // nothing, and a very short gap can't blow it up. After a 2 s pause, a 1 m move still
        // reads as 2 m/s, not 0.5 m/s.
        float interval = Mathf.Clamp(Time.time - lastSample, 0.02f, 0.5f);
        lastSample = Time.time;
        nextSample = Time.time + 1f / SampleRate;
        if (Time.time >= nextScrapRefresh) RefreshScrap();

        foreach (var p in round.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || Busy(p))
            {
                // close the running recording once the player stops being sampled
                if (p != null && live.TryGetValue(p, out var stopped))
                {
                    // Store keeps this only if it already has 15 frames. A shorter stretch before
                    // the player got busy or died is thrown away.
                    Store(p, stopped);
                    live.Remove(p);
                }
                continue;
            }
            var pos = p.transform.position;
            // A new recording starts at the current position, so its first velocity is zero.
            if (!live.TryGetValue(p, out var rec)) live[p] = rec = new Recording { LastPos = pos };

            var v = (pos - rec.LastPos) / interval;
            v.y = 0;
            if (v.magnitude > 25f) v = Vector3.zero; // teleport, elevator car, pulled back into the round
            // Each sample moves the velocity halfway to the newest one. A player stopping from 4
            // m/s reads 2, then 1, so he stops counting as moving on the second still sample.
            rec.Velocity = Vector3.Lerp(rec.Velocity, v, 0.5f);
            rec.LastPos = pos;

            bool moving = rec.Velocity.magnitude > MovingSpeed;
            var situation = SituationOf(p, moving);
            if (moving && (situation & Situation.Group) != 0) RecordSpacing(p);
            // a new situation starts a new clip, so no clip ever mixes two situations
            if (rec.Frames.Count > 0 && situation != rec.Situation) Store(p, rec);

            var cam = p.gameplayCamera.transform;
            float yaw = cam.eulerAngles.y;
            if (rec.Frames.Count == 0)
            {
                rec.Situation = situation;
                rec.BaseYaw = yaw;
            }
            // moving: measured against the direction of travel; standing: against the
            // facing at the start of the clip
            float bodyYaw = moving ? Mathf.Atan2(rec.Velocity.x, rec.Velocity.z) * Mathf.Rad2Deg : rec.BaseYaw;
            rec.Frames.Add(new Frame
            {
                Yaw = Mathf.DeltaAngle(bodyYaw, yaw),
                Pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, cam.localEulerAngles.x), -80f, 80f),
                Crouch = p.isCrouching,
                Sprint = p.isSprinting && moving,
                Jump = rec.Jumped,
                AtPlayer = LooksAtSomeone(p, cam),
            });
            // A jump marks only the one frame sampled after it.
            rec.Jumped = false;
            // A full clip is 30 frames, about 3 s at 10 Hz, and always passes the 15-frame
            // minimum.
            if (rec.Frames.Count >= ClipFrames) Store(p, rec);
        }
    }

    private static void RecordSpacing(PlayerControllerB p)
    {
        var pos = p.transform.position;
        float nearest = StartOfRound.Instance.allPlayerScripts
            .Where(o => o != p && o.isPlayerControlled && !o.isPlayerDead && o.isInsideFactory == p.isInsideFactory)
            .Select(o => Vector3.Distance(o.transform.position, pos))
            .DefaultIfEmpty(99f).Min();
        // The 99 m default means nobody else qualifies, and it is rejected here.
        if (nearest > 8f) return;
        string key = HostServices.PlayerKey(p);
        // Each sample moves the average 2% toward the new distance, so it follows habits slowly.
        spacing[key] = spacing.TryGetValue(key, out var s)
            ? (Mathf.Lerp(s.Metres, nearest, 0.02f), s.Samples + 1)
            : (nearest, 1);
    }

    /// <summary>Whether a player keeps about this much space from the others when walking.</summary>
    internal static bool Spacing(PlayerControllerB p, out float meters)
    {
        meters = 0f;
        // At 10 Hz, 100 samples is about 10 s of walking with others nearby.
        if (!spacing.TryGetValue(HostServices.PlayerKey(p), out var s) || s.Samples < 100) return false;
        meters = s.Metres;
        return true;
    }

    /// <summary>Whether the player is doing something that isn't ordinary walking about.</summary>
    private static bool Busy(PlayerControllerB p) => p.inTerminalMenu || p.isClimbingLadder ||
        p.inSpecialInteractAnimation || p.isTypingChat || p.performingEmote ||
        p.inAnimationWithEnemy != null || p.inVehicleAnimation || p.jetpackControls ||
        p.isUnderwater ||
        (p == GameNetworkManager.Instance.localPlayerController &&
         p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);

    private static Situation SituationOf(PlayerControllerB p, bool moving)
    {
        var s = Situation.None;
        if (moving) s |= Situation.Moving;
        if (p.isInsideFactory) s |= Situation.Inside;
        var pos = p.transform.position;
        if (StartOfRound.Instance.allPlayerScripts.Any(o => o != p && o.isPlayerControlled &&
            !o.isPlayerDead && o.isInsideFactory == p.isInsideFactory &&
            Vector3.Distance(o.transform.position, pos) < 8f)) s |= Situation.Group;
        if (NearLoot(pos)) s |= Situation.Loot;
        if (Talking(p)) s |= Situation.Talking;
        return s;
    }

    /// <summary>Scrap the player could reach without leaving the spot. The scrap list is
    /// refreshed every two seconds and leaves out what lies in the ship room.</summary>
    internal static bool NearLoot(Vector3 pos) => scrap.Any(
        g => g != null && !g.isHeld && Vector3.Distance(g.transform.position, pos) < 4f);

    private static void RefreshScrap()
    {
        // The next refresh time is set first, so the list is rebuilt at most every 2 s.
        nextScrapRefresh = Time.time + 2f;
        scrap.Clear();
        scrap.AddRange(UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.isInShipRoom));
    }

    private static bool Talking(PlayerControllerB p)
    {
        // The local player's speech is read through the voice module under the local name. Other
        // players' speech is read from their voice state.
        if (p == GameNetworkManager.Instance.localPlayerController)
        {
            var comms = StartOfRound.Instance.voiceChatModule;
            return comms != null && comms.FindPlayer(comms.LocalPlayerName)?.IsSpeaking == true;
        }
        return p.voicePlayerState != null && p.voicePlayerState.IsSpeaking;
    }

    private static bool LooksAtSomeone(PlayerControllerB p, Transform cam)
    {
        // another player's head, or a disguise's eyes, close to the centre of view
        bool Sees(Vector3 head) =>
            (head - cam.position) is var to && to.magnitude > 0.5f && to.magnitude < 20f &&
            Vector3.Angle(cam.forward, to) < 8f;
        if (StartOfRound.Instance.allPlayerScripts.Any(o => o != p && o.isPlayerControlled &&
            !o.isPlayerDead &&
            Sees(o.gameplayCamera.transform.position)))
            return true;
        return MimicDisguise.All.Any(m => m != null && m.Masked != null && !m.Masked.isEnemyDead &&
            Sees(m.Masked.eye != null ? m.Masked.eye.position : m.transform.position + Vector3.up * 2f));
    }

    private static void OnJump(PlayerControllerB p)
    {
        if (p != null && live.TryGetValue(p, out var rec)) rec.Jumped = true;
    }

    private static void Store(PlayerControllerB p, Recording rec)
    {
        if (rec.Frames.Count >= MinFrames)
        {
            string key = HostServices.PlayerKey(p);
            if (!books.TryGetValue(key, out var book)) books[key] = book = new();
            if (!book.TryGetValue(rec.Situation, out var clips)) book[rec.Situation] = clips = new();
            // once a situation is full, a new clip of it replaces a random one of its own
            var clip = new Clip { Situation = rec.Situation, Frames = rec.Frames.ToArray() };
            // Once a situation holds 16 clips, a new clip replaces a random one of them.
            if (clips.Count < MaxClipsPerSituation) clips.Add(clip);
            else clips[UnityEngine.Random.Range(0, clips.Count)] = clip;
        }
        // Frames are emptied even when the clip was too short to keep. Position and velocity carry
        // over.
        rec.Frames.Clear();
    }

    /// <summary>How many finished clips the host has for this player, across all situations.</summary>
    internal static int ClipCount(PlayerControllerB p) => books.TryGetValue(HostServices.PlayerKey(p), out var b)
        ? b.Values.Sum(c => c.Count) : 0;

    /// <summary>
    /// A recording for the situation being played. One the player never lived through is
    /// replaced by one he did: not interpolated between two, but the closest whole
    /// situation he knows — most conditions in common, and moving stands only with
    /// moving. Null before he has at least three clips of the right kind.
    /// </summary>
    internal static Clip Pick(PlayerControllerB p, Situation now)
    {
        if (!books.TryGetValue(HostServices.PlayerKey(p), out var book)) return null;
        bool moving = (now & Situation.Moving) != 0;
        // Moving and still never stand in for each other. Only the other conditions are scored.
        var pool = book.Where(kv => (kv.Key & Situation.Moving) != 0 == moving).ToList();
        // The three-clip minimum counts the whole moving or still pool, not the best-scoring
        // situation.
        if (pool.Sum(kv => kv.Value.Count) < 3) return null;

        // score conditions: inside/outside first, then with the group and talking,
        // then loot nearby
        int Score(Situation s) =>
            (Same(s, now, Situation.Inside) ? 4 : 0) + (Same(s, now, Situation.Group) ? 2 : 0) +
            (Same(s, now, Situation.Talking) ? 2 : 0) +
            (Same(s, now, Situation.Loot) ? 1 : 0);
        // Inside outweighs any one other condition, but group and talking together tie with it.
        // For Moving|Inside|Group, a Moving|Inside clip scores 4+0+2+1=7 and a Moving|Group one
        // scores 0+2+2+1=5. An exact match scores 9.
        int best = pool.Max(kv => Score(kv.Key));
        var picks = pool.Where(kv => Score(kv.Key) == best)
            .SelectMany(kv => kv.Value).ToList();
        // The draw is over clips, not situations, so a tied situation with more clips is picked
        // more often.
        return picks[UnityEngine.Random.Range(0, picks.Count)];
    }
    private static bool Same(Situation a, Situation b, Situation flag) => (a & flag) == (b & flag);
}
