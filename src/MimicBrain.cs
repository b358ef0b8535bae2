/*
 * Drives a Masked enemy that poses as a crew member: it watches players, keeps a suspicion score
 * for each, logs events for later decisions, chooses when to speak and decides when to attack.
 * Ambush rolls once a second after one audience player has been isolated long enough, then
 * switches to Attack. Attack stalks until a lunge condition fires, and the lunge sets CoverBlown,
 * which makes CanAttack report true. Speech, hits, deaths and revival come in through OnSpeech,
 * OnHit, OnPlayerDied and OnRevived, which add events and suspicion that CanAttack and TalkPolicy
 * read. Init must run first, since it fills Masked and Disguise and registers the brain in All,
 * which OnDestroy removes it from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace PlayerMimics;

/// <summary>
/// The decision maker. It blends in with the crew, follows them, gets suspicious over time and hunts
/// when the moment is right. The LLM picks high-level actions; it may also decline and do nothing.
///
/// The attacks wait for someone alone where nobody else would see, then stalk them and strike.
/// </summary>
internal sealed partial class MimicBrain : MonoBehaviour
{
    static int pendingRequests;

    // What the Masked is doing. Nested here so it wins over UnityEngine.Behaviour inside the brain.
    internal enum Behaviour { BlendIn, Follow, Stare, Wander, Lure, Attack, Flee, Emote, PickUp, Drop, Entrance, GoToShip, Idle, Stay, Hunt, Snipe, Rescue, Triage }

    /// <summary>
    /// Null until Init assigns them, so nothing that reads Masked or Disguise may run before Init.
    /// </summary>
    internal MaskedPlayerEnemy Masked = null!;
    internal MimicDisguise Disguise = null!;
    internal Behaviour Current;
    internal PlayerControllerB? Target;
    float behaviourStarted, behaviourUntil;
    Behaviour afterEmote = Behaviour.BlendIn;
    int emote;
    /// <summary>
    /// Set by Lunge. While it is true, CanAttack reports true and TargetUnaware reports false.
    /// </summary>
    internal bool CoverBlown;
    internal float SecondsWithGroup;
    /// <summary>
    /// OnHit sets this 40 seconds ahead. Until then CanAttack allows attacking and TargetUnaware is
    /// false.
    /// </summary>
    float threatenedUntil;
    PlayerControllerB? replyTo;
    float mustTalkUntil;
    float nextSmallTalk;
    bool requestPending;
    bool pendingIsReply;
    int requestSeq;
    bool redecide;
    float nextDecision;
    bool urgent;
    int eventSerial;
    int decidedSerial;
    MimicVisualState sentState;
    bool stateSent;
    float lastOverlay;
    float nextClip;
    float lastThoughtAt;
    internal PlayerControllerB? Anchor;
    float anchorUntil;
    HabitRecorder.Clip habit;
    float habitStart;
    float habitBaseYaw;
    bool habitCrouch;
    bool habitSprint;
    Vector3? habitPoint;
    float habitPointSentAt;
    PlayerControllerB? habitPlayer;
    MimicVoice voice;
    const float MineTriggerRange = 0.75f;
    const float MineAvoidRange = 1.6f;
    const float WebAvoidRange = 0.9f;
    const float NoticeRange = 8f;
    Landmine? mineUnderfoot;
    float frozenOnMineUntil;
    SandSpiderWebTrap? stuckInWeb;
    float stuckUntil;
    Vector3? detour;
    Vector3 detourFor;
    GrabbableObject? taskItem;
    PlayerControllerB? giveTo;
    bool dropAll;
    bool dropScrapOnly;
    EntranceTeleport? taskDoor;
    float stepAt;
    float finishAt;
    bool shipArrived;
    Vector3 shipSpot;
    bool taskDone;
    Behaviour resumeBehaviour;
    PlayerControllerB? resumeTarget;
    bool droppedOnDeath;
    float sideLockUntil;
    bool sideLockInside;
    EntranceTeleport? routeDoor;
    Vector3 routeFor;
    const float SprintMultiplierMax = 2.25f;
    const float SprintSeconds = 5f;
    const float AttackSpeed = 8f;
    bool exhausted;
    bool isSprinting;
    bool crouching;
    bool wantSprint;
    bool wantCrouch;
    float lastPositionSync;
    PlayerControllerB? lookPlayer;
    float lookPlayerUntil;
    Vector3? lookPoint;
    float lookPointUntil;
    bool faceLookWhileMoving;
    float yawVelocity;
    float nextIdleLook;
    PlayerControllerB? glancePlayer;
    float glancePlayerAt;
    Vector3? glancePoint;
    float glancePointAt;
    Vector3 wanderPoint;
    bool wanderInside;
    float nextWanderPick;
    float lingerUntil;
    Vector3? spotOfInterest;
    Vector3 lurePoint;
    float nextSlotRoll;
    bool followMoving;
    Vector3 followDest;
    PlayerControllerB? fleeFrom;
    EnemyAI? fleeMonster;
    Vector3 fleeOrigin;
    FleeStyle fleeStyle;
    float fleeUntil;
    Vector3 fleePoint;
    float nextFleePick;
    static HangarShipDoor? shipDoor;
    Vector3 shutOutDoor;
    float nextThreatScan;

    /// <summary>
    /// Returns the only audience player who is on the same side and within 20 m. It returns null
    /// when no player or more than one qualifies. It also returns null when any other living player
    /// is within 35 m of the Masked or of that player, or can see its head from up to 70 m. The
    /// loop checks every living player, including the copied one even when that player is not
    /// audience.
    /// </summary>
    PlayerControllerB? AloneWith()
    {
        var all = AlivePlayers().ToList();
        var near = all.Where(p => IsAudience(p) && SameSide(p) && Dist(p) < 20f).ToList();
        if (near.Count != 1) return null;
        var p = near[0];
        foreach (var o in all)
        {
            if (o == p) continue;
            if (Dist(o) < 35f) return null;
            if (Vector3.Distance(o.transform.position, p.transform.position) < 35f) return null;
            if (o.HasLineOfSightToPosition(Head, 70f)) return null;
        }
        return p;
    }

    // how long they've been alone with this one
    PlayerControllerB? aloneWith;
    /// <summary>
    /// The next time Ambush may roll. Attack also pushes it 15 seconds ahead when it has to hold
    /// off.
    /// </summary>
    float nextAmbushRoll;
    /// <summary>
    /// Two conditions must hold: the same lone player for at least 6 seconds, and the configured
    /// total time spent with the group.
    /// </summary>
    bool AloneLongEnough => aloneWith != null && Time.time - aloneSince >= 6f && SecondsWithGroup >= Cfg.AloneAttackSeconds.Value;

    void Ambush()
    {
        var alone = AloneWith();
        // Restarts the timer whenever the lone player changes, including to or from nobody, so
        // aloneSince measures one unbroken stretch with the same person.
        if (alone != aloneWith) { aloneWith = alone; aloneSince = alone != null ? Time.time : -1f; }
        if (alone == null || !AloneLongEnough || Cfg.NoAttack.Value || Cfg.Aggression.Value <= 0f) return;
        if (Current is Behaviour.Attack or Behaviour.Flee) return;
        if (Fleeing || IsTask(Current) || Masked.inSpecialAnimation) return;
        if (Time.time < nextAmbushRoll) return;
        nextAmbushRoll = Time.time + 1f;
        // Turns Aggression into a per-second chance. At 0.5 this gives 1 − 0.5^0.1 ≈ 0.067, and at
        // 1 it gives 1. The chance is halved when the player is looking and doubled when they are
        // not, so 0.067 becomes about 0.134 unseen, and about 0.174 unseen inside the factory.
        var chance = 1f - Mathf.Pow(1f - Mathf.Clamp01(Cfg.Aggression.Value), 0.1f);
        // less likely while they are looking at it
        chance *= SeesMe(alone, 30f, 60f) ? 0.5f : 2f;
        if (alone.isInsideFactory) chance *= 1.3f;
        if (UnityEngine.Random.value > chance) return;
        Plugin.Log.LogInfo($"{Copied.playerUsername}'s Masked ambushes {alone.playerUsername} (alone with it for {Time.time - aloneSince:0}s)");
        AddEvent($"{alone.playerUsername} is alone with you and nobody would see, so you're going for them.");
        SetBehaviour(Behaviour.Attack, alone);
        PushOverlay();
    }

    bool lunging;
    // between the stalk and the strike: watching the player until the moment is right
    float stalkUntil;

    void StartAttackPhase()
    {
        // Clears the lunge and opens a stalk window of 8 to 14 seconds, after which Attack lunges
        // anyway.
        lunging = false;
        stalkUntil = Time.time + UnityEngine.Random.Range(8f, 14f);
    }
    void Lunge(string why)
    {
        // A lunge happens once per attack phase. The log line appears only the first time the
        // cover blows.
        if (lunging) return;
        lunging = true;
        if (!CoverBlown) Plugin.Log.LogInfo($"{Copied.playerUsername}'s Masked attacks {Target?.playerUsername} ({why})");
        CoverBlown = true;
        attackWitnesses.Clear();
    }
    /// <summary>
    /// A target counts as unaware only while the cover holds, they have not found it out, their
    /// suspicion is below 0.4 and no hit is still fresh.
    /// </summary>
    bool TargetUnaware(PlayerControllerB t) => !CoverBlown && !FoundOutBy(t) && Suspicion(t) < 0.4f && Time.time >= threatenedUntil;

    void Attack()
    {
        // Losing the target, or attacking being turned off, drops back to blending in.
        if (Target == null || !CanAttack(out _))
        {
            SetBehaviour(Behaviour.BlendIn);
            return;
        }
        if (!lunging)
        {
            var d = Dist(Target);
            // someone running away from it gets rushed right away
            var tv = VelocityOf(Target);
            var away = Target.transform.position - transform.position;
            away.y = 0f;
            // Counts as running away when the target moves faster than 4.5 m/s within 60° of the
            // direction away from the Masked (dot > 0.5). For example, a target 6 m off sprinting
            // straight away at 5 m/s gives dot 1, so the lunge fires under the 12 m limit.
            var runningAt = tv.magnitude > 4.5f && away.sqrMagnitude > 0.01f
                && Vector3.Dot(tv.normalized, away.normalized) > 0.5f;
            // The checks run in order: awareness first, then 2.8 m contact, then running within 12
            // m, then the stalk timer. Only when all four fail does it stalk.
            if (!TargetUnaware(Target)) Lunge("they know");
            else if (d < 2.8f) Lunge("close enough");
            else if (runningAt && d < 12f) Lunge("they started running");
            else if (Time.time >= stalkUntil) Lunge("done waiting");
            else
            {
                // A target on the other side, or anyone else who could notice, turns the attack
                // into a 10-unit follow instead.
                if (!SameSide(Target) || Witnessed(Target))
                {
                    // not now: follow them and hold off the next ambush roll
                    nextAmbushRoll = Time.time + 15f;
                    SetBehaviour(Behaviour.Follow, Target, 10f);
                    return;
                }
                Stalk(Target, d);
                return;
            }
        }
        // Once lunging, it sprints at the target's current position on every call and turns to
        // face them only when its look target differs.
        wantSprint = true;
        if (lookPlayer != Target) LookAtPlayer(Target, 30f);
        GoTo(Target.transform.position, Target.isInsideFactory);
    }
    void Stalk(PlayerControllerB t, float d)
    {
        // catch up when far, then stay close and watch
        wantSprint = d > 18f;
        faceLookWhileMoving = false;
        var point = t.transform.position;
        // close by and unseen: step in behind them
        if (d < 8f && !SeesMe(t, range: 20f, angle: 70f))
        {
            // Aims 1.2 m behind the direction the player faces and snaps that point to the navmesh
            // within 1.5 m. If no nav point is found, it heads to the player's own position.
            var back = point - t.transform.forward * 1.2f;
            if (TryNavPoint(back, 1.5f, out var p)) point = p;
        }
        GoTo(point, t.isInsideFactory);
    }

    /// <summary>
    /// True when any other living player is on the same side within 25 m, or can see the head from
    /// up to 70 m on either side. The copied player counts too.
    /// </summary>
    bool Witnessed(PlayerControllerB t) => AlivePlayers().Any(o => o != t && ((SameSide(o) && Dist(o) < 25f) || o.HasLineOfSightToPosition(Head, 70f)));
    string AttackOverlay()
    {
        // Status text: outside an attack it shows the alone timer, or nothing; during an attack it
        // shows the lunge or the seconds left to stalk.
        if (Current != Behaviour.Attack) return aloneWith != null ? $"alone with {aloneWith.playerUsername} {Time.time - aloneSince:0}s" : "";
        return lunging ? "lunging" : $"stalking ({Mathf.Max(0, stalkUntil - Time.time):0}s)";
    }

    /// <summary>The real crew member used for names/voice.</summary>
    internal PlayerControllerB Copied => Disguise.Player;
    internal string Name => Disguise.Name;
    internal bool Renamed => Disguise.Renamed;

    /// <summary>
    /// Decisions wait 1.5 seconds after spawning. A revived Masked gets its witnesses from the
    /// host, or an empty list when no host service exists.
    /// </summary>
    internal void Init(MaskedPlayerEnemy masked, MimicDisguise disguise)
    {
        Masked = masked;
        Disguise = disguise;
        All.Add(this);
        behaviourStarted = Time.time;
        nextDecision = Time.time + 1.5f;
        nextSmallTalk = Time.time + SmallTalkDelay();
        InitMotion();

        if (disguise.Revived)
        {
            OnRevived(HostServices.Instance?.TakeWitnesses(masked) ?? Array.Empty<PlayerControllerB>());
        }
    }

    void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Skips empty slots, slots not under player control and dead players.
    /// </summary>
    static IEnumerable<PlayerControllerB> AlivePlayers() =>
        StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead);

    // ---------- perception ----------

    /// <summary>Head position of the Masked, used as their "eyes" for seeing and being seen.</summary>
    internal Vector3 Head => Masked.eye != null ? Masked.eye.position : transform.position + Vector3.up * 2f;

    /// <summary>
    /// Same side means the player's inside-factory flag matches the Masked not being outside.
    /// </summary>
    bool SameSide(PlayerControllerB p) => p.isInsideFactory == !Masked.isOutside;
    float Dist(PlayerControllerB p) => Vector3.Distance(transform.position, p.transform.position);

    /// <summary>Line of sight from a player's camera to a point, within range and a view cone angle.</summary>
    bool Sees(PlayerControllerB p, Vector3 point, float range, float angle)
    {
        // The view cone is measured from the camera's forward axis, so an angle of 35 means within
        // 35° of the centre of view. Any collider on the mask blocks the line, while trigger
        // volumes are ignored.
        var cam = p.gameplayCamera.transform;
        var d = point - cam.position;
        if (d.magnitude > range) return false;
        if (Vector3.Angle(cam.forward, d) > angle) return false;
        return !Physics.Linecast(cam.position, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    bool SeesMe(PlayerControllerB p, float range = 30f, float angle = 35f) => Sees(p, Head, range, angle);

    /// <summary>
    /// The copied player is audience only in solo. Solo covers both the config switch and no other
    /// living player being present, so the real player never judges the copy while others are
    /// around.
    /// </summary>
    bool Solo => Cfg.SoloMode.Value || !AlivePlayers().Any(p => p != Copied);
    bool IsAudience(PlayerControllerB p) => p != Copied || Solo;
    IEnumerable<PlayerControllerB> Crew(float range) => AlivePlayers().Where(p => IsAudience(p) && SameSide(p) && Dist(p) < range);

    /// <summary>
    /// Keyed by client id. A player with no entry scores 0.
    /// </summary>
    internal float Suspicion(PlayerControllerB p) => suspicion.TryGetValue((int)p.playerClientId, out var s) ? s : 0f;
    void AddSuspicion(PlayerControllerB p, float amount)
    {
        var k = (int)p.playerClientId;
        // Kept within 0 to 1, so 0.9 plus 0.3 is stored as 1.
        suspicion[k] = Mathf.Clamp01(Suspicion(p) + amount);
    }
    /// <summary>
    /// Gives 0 when no audience player is alive.
    /// </summary>
    float MaxSuspicion() => AlivePlayers().Where(IsAudience).Select(Suspicion).DefaultIfEmpty(0).Max();

    // ---------- events ----------
    internal void AddEvent(string text, string? cooldownKey = null, float cooldown = 0f, bool decideNow = false)
    {
        // A keyed event is dropped while its cooldown runs. A dropped call does not extend the
        // cooldown.
        if (cooldownKey != null && eventCooldowns.TryGetValue(cooldownKey, out var until) && Time.time < until) return;
        if (cooldownKey != null) eventCooldowns[cooldownKey] = Time.time + cooldown;
        events.Add((Time.time, text));
        // Only the 12 newest events are kept. eventSerial counts every stored event, and decideNow
        // flags the entry as urgent.
        if (events.Count > 12) events.RemoveAt(0);
        eventSerial++;
        if (decideNow) urgent = true;
    }

    /// <summary>Make this Masked talk within a few seconds.</summary>
    void MustTalk(string why, float seconds)
    {
        // A new reason replaces any earlier one along with its deadline.
        mustTalkWhy = why;
        mustTalkUntil = Time.time + seconds;
    }

    // ---------- who to go for ----------
    internal bool CanAttack(out string reason)
    {
        // The off switch wins over every other reason, even an attack already under way. The later
        // checks run from strongest to weakest. With a minimum of 60 seconds and 42.3 spent, the
        // message says 18 more seconds (ceiling of 17.7).
        reason = "";
        if (Cfg.NoAttack.Value) { reason = "attacking is turned off"; return false; }
        // mid-escalation: once it started, it keeps going
        if (CoverBlown || Current == Behaviour.Attack) { reason = "already attacking"; return true; }
        if (Time.time < threatenedUntil) { reason = "you were attacked"; return true; }
        if (AliveFoundOut().Any()) { reason = "they figured out what you are"; return true; }
        if (MaxSuspicion() >= Cfg.CoverBlownSuspicion.Value) { reason = "your cover is about to blow"; return true; }
        if (AloneLongEnough) { reason = $"{aloneWith!.playerUsername} is alone with you and nobody else would see"; return true; }
        if (SecondsWithGroup >= Cfg.MinSecondsBeforeAttack.Value) { reason = "you've spent enough time with them"; return true; }
        reason = $"too early: blend in for {Mathf.CeilToInt(Cfg.MinSecondsBeforeAttack.Value - SecondsWithGroup)} more seconds";
        return false;
    }

    // ---------- speech ----------

    bool reassureOnContact;

    (bool talk, string why) TalkPolicy()
    {
        // The rate limit comes before everything, replies included. A reply stays due for 15
        // seconds after the line is heard. Small talk also needs 8 quiet seconds and no other
        // Masked within 40 m speaking in the last 6 seconds.
        if (Time.time - lastLine < Cfg.MinSecondsBetweenLines.Value) return (false, "you just said something");
        if (!Crew(40f).Any()) return (false, "nobody is close enough to hear you");
        if (replyTo != null && Time.time - replyAt < 15f) return (true, "answer " + replyTo.playerUsername);
        if (mustTalkWhy.Length > 0 && Time.time < mustTalkUntil) return (true, mustTalkWhy);
        var someoneElseTalking = All.Any(b => b != this && b != null && Time.time - b.lastLine < 6f && Vector3.Distance(b.transform.position, transform.position) < 40f);
        if (Time.time >= nextSmallTalk && Time.time - lastHeardAt > 8f && !someoneElseTalking)
            return (true, "optional: one short natural remark, or stay quiet");
        return (false, "nothing to answer");
    }

    /// <summary>The occasional unprompted recorded clip of the copied player. Host side.</summary>
    void RandomClip()
    {
        // The next slot is drawn before the remaining checks, so a skipped chance still waits a
        // full interval. A base of 60 seconds gives 36 to 96. A clip plays only with the copied
        // player's consent and when no nearby Masked spoke in the last 4 seconds.
        var host = HostServices.Instance;
        if (host == null || !Cfg.RandomClips.Value) return;
        // the model speaks for it while the AI is in use
        if (Cfg.UseLlm.Value && host.AiOnline) return;
        if (Time.time < nextClip) return;
        nextClip = Time.time + Cfg.RandomClipSeconds.Value * UnityEngine.Random.Range(0.6f, 1.6f);
        if (Time.time - lastLine < Cfg.MinSecondsBetweenLines.Value || !Crew(40f).Any() || !host.HasConsent(Copied)) return;
        if (All.Any(b => b != this && b != null && Time.time - b.lastLine < 4f && Vector3.Distance(b.transform.position, transform.position) < 40f)) return;
        var clip = MimicClips.Pick(HostServices.PlayerKey(Copied));
        if (clip == null) return;
        lastLine = Time.time;
        host.PlayClip(this, clip);
    }
    /// <summary>
    /// A base of 30 seconds gives 21 to 45.
    /// </summary>
    float SmallTalkDelay() => Cfg.SmallTalkSeconds.Value * UnityEngine.Random.Range(0.7f, 1.5f);

    // ---------- events that matter ----------
    void OnRevived(PlayerControllerB[] witnesses)
    {
        var who = Copied.playerUsername;
        // Only living, controlled players other than the copied one count as witnesses.
        var seenBy = witnesses.Where(p => p != null && p != Copied && p.isPlayerControlled && !p.isPlayerDead).ToList();
        if (seenBy.Count > 0)
        {
            // Each witness gets full suspicion and is recorded as knowing the truth. The message
            // names at most three of them.
            foreach (var p in seenBy) { knowsTruth.Add((int)p.playerClientId); AddSuspicion(p, 1f); }
            AddEvent($"You just got up where the real {who} died. {string.Join(" and ", seenBy.Take(3).Select(p => p.playerUsername))} saw {who} die, so they know you're not really {who}.",
                decideNow: true);
            // look at the nearest witness right away
            LookAtPlayer(seenBy.OrderBy(Dist).First(), 2f);
        }
        else
        {
            // Players within 45 m, nearest first. At most two are named, and the singular or
            // plural verb follows the count.
            var nearby = Crew(45f).Where(p => p != Copied).OrderBy(Dist).ToList();
            var names = string.Join(" and ", nearby.Take(2).Select(p => p.playerUsername));
            if (nearby.Count == 0)
            {
                AddEvent($"You just got up where the real {who} died. Nobody saw it or was close.");
                reassureOnContact = true;
            }
            else
            {
                AddEvent($"You just got up where the real {who} died a moment ago. Nobody saw it, but {names} {(nearby.Count == 1 ? "was" : "were")} close enough to hear it. Let them know you're fine the way {who} would after a close call, in your own words (not \"I'm good, that was close\"). Never say you died.",
                    decideNow: true);
                // Forces a reassuring line within 25 seconds and moves the next decision to 0.6
                // seconds away.
                MustTalk("you just had a close call nearby: let them know you're fine, in your own words", 25f);
                nextDecision = Time.time + 0.6f;
                LookAtPlayer(nearby[0], 2f);
            }
        }
    }

    internal void OnHit(PlayerControllerB by)
    {
        if (by == null) return;
        // Uses the held item's name, or "their fists" when nothing is held.
        var weapon = by.currentlyHeldObjectServer != null ? by.currentlyHeldObjectServer.itemProperties.itemName : "their fists";
        AddEvent($"{by.playerUsername} hit you with {weapon}!", decideNow: true);
        threatenedUntil = Time.time + 40f;
        // a hit with a sign is a warning, not proof: back off instead of fighting
        if (weapon.IndexOf("sign", StringComparison.OrdinalIgnoreCase) >= 0 && !CoverBlown)
        {
            // The sign check matches the item name case-insensitively and applies only while the
            // cover holds. It adds suspicion and sends the Masked fleeing instead of fighting
            // back.
            AddSuspicion(by, 0.6f);
            FleeFrom(by, 8f);
            return;
        }
        // With attacking off, a hit only raises suspicion and the Masked neither flees nor fights.
        if (Cfg.NoAttack.Value) { AddSuspicion(by, 0.6f); return; }
        // Any other hit exposes it, abandons a running task and turns the Masked on the attacker.
        FoundOut(by, "hit you");
        if (IsTask(Current)) FinishTask(evt: TaskGaveUp());
        SetBehaviour(Behaviour.Attack, by, 20f);
        PushOverlay();
    }

    /// <summary>How well placed this Masked is to answer what it just heard, or -1 if it doesn't hear it.
    /// Lower is better: being named by the speaker counts before distance.</summary>
    internal float ReplyScore(PlayerControllerB speaker, string text)
    {
        // Lower scores win. Being named within 25 m scores the distance alone, an unnamed speaker
        // scores 100 plus the distance, and an unnamed speaker 15 m or more away scores −1. For
        // example, a named speaker at 12 m scores 12, and an unnamed one at 8 m scores 108.
        if (Masked == null || Masked.isEnemyDead) return -1f;
        // The copied player's own speech is not this Masked's to answer unless in solo or the
        // disguise is renamed.
        if (speaker == Copied && !Solo && !Renamed) return -1f;
        if (!SameSide(speaker) || Dist(speaker) > 25f) return -1f;
        // a line addressed to another player isn't this Masked's business
        var lower = text.ToLowerInvariant();
        var named = NameTokens(Name).Any(lower.Contains);
        var addressesSomeoneElse = !named && AlivePlayers().Any(p => p != speaker && (p != Copied || Renamed)
            && NameTokens(p.playerUsername).Any(lower.Contains));
        if (addressesSomeoneElse || (Dist(speaker) >= 15f && !named)) return -1f;
        return (named ? 0f : 100f) + Dist(speaker);
    }

    /// <summary>Someone spoke nearby. If it's addressed to this Masked, it may answer (host decides).</summary>
    internal void OnSpeech(PlayerControllerB speaker, string text, bool mayReply = true)
    {
        // The real player's words only raise the risk of two of them being noticed. That event
        // repeats at most every 15 seconds.
        if (speaker == Copied && !Solo && !Renamed)
        {
            // the real player talking near others: they could notice two of them
            if (Dist(speaker) < 30f && AlivePlayers().Any(p => p != speaker && Dist(p) < 25f))
                AddEvent($"The real {Copied.playerUsername} is talking nearby: \"{text}\". People could notice two of you.",
                    cooldownKey: "realtalk", cooldown: 15f);
            return;
        }
        if (!SameSide(speaker) || Dist(speaker) > 25f) return;
        lastHeardAt = Time.time;
        // look their way, even when it won't answer
        if (Dist(speaker) < 20f) GlanceAt(speaker);
        var lower = text.ToLowerInvariant();
        // Accusation words raise suspicion by 0.3 when this Masked is named or the speaker is
        // within 10 m, and by 0.15 otherwise.
        var accused = suspiciousWords.Any(lower.Contains);
        var nameHit = NameTokens(Name).Any(lower.Contains);
        if (accused) AddSuspicion(speaker, nameHit || Dist(speaker) < 10f ? 0.3f : 0.15f);
        HeardWarning(speaker, lower, accused);

        var who = speaker == Copied && !Renamed ? $"The real {speaker.playerUsername} (not you)" : speaker.playerUsername;
        AddEvent($"{who} said: \"{text}\"");

        // Uses the same rule as ReplyScore: naming another player blocks a reply, and an unnamed
        // line must come from within 15 m.
        var others = !nameHit && AlivePlayers().Any(p => p != speaker && (p != Copied || Renamed) && NameTokens(p.playerUsername).Any(lower.Contains));
        if (mayReply && !others && (Dist(speaker) < 15f || nameHit))
        {
            replyTo = speaker;
            replyText = text;
            replyAt = Time.time;
            DecideSoon();
        }
    }

    /// <summary>
    /// Splits on space, underscore, hyphen and dot, and keeps tokens of three or more characters.
    /// "Big_Al.x" yields only "big". Matching is by substring, so a token inside a longer word also
    /// counts.
    /// </summary>
    static IEnumerable<string> NameTokens(string name) =>
        name.ToLowerInvariant().Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 3);

    internal void OnPlayerDied(PlayerControllerB p)
    {
        // A death within 40 m is logged for an urgent decision. A death within 30 m that is not
        // the copied player's also forces a reaction line within 6 seconds.
        if (Dist(p) < 40f) AddEvent($"{p.playerUsername} just died nearby.", decideNow: true);
        // react to a real death near them right now
        if (Dist(p) < 30f && p != Copied) MustTalk($"{p.playerUsername} just died near you: react", 6f);
    }
}
