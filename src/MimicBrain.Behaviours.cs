/*
 * Turns a chosen action into one of the Masked's behaviours, speaks through a filter that drops
 * near-repeats, and replays recorded habit clips for gaze, crouch, sprint and jumps. It marks
 * players who have found it out and switches to attacking the nearest of them. It spots landmines
 * and webs, and steers its destination around the ones it has noticed. Apply and Scripted both
 * feed SetBehaviour, which resets timers, looks and errands. They share Current, Target, the
 * found-out sets, noticedHazards, the detour and the habit fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PlayerMimics
{
    // The brain of one Masked: picks behaviours, talks, copies habits and avoids hazards.
    internal sealed partial class MimicBrain : MonoBehaviour
    {
        // ---- deciding ----------------------------------------------------------------------------
        // `answering` marks a reply; while an errand runs, only an answering call without an emote interrupts it.
        private void Apply(string action, string targetName, string itemRef, string say, string emoteName,
                           string sign, string reason, Dictionary<string, GrabbableObject> view, bool answering)
        {
            // Lowercasing here lets ParseAction and StartTask match the action. LastReason only
            // feeds the debug overlay.
            action = action.Trim().ToLowerInvariant();
            LastReason = action + " " + targetName + (itemRef.Length > 0 ? " [" + itemRef + "]" : "") + " (" + reason + ")";
            PlayerControllerB wantedTarget = FindPlayer(targetName);
            // A ForceBehaviour setting that parses wins over the requested action, and it also
            // keeps errands from starting below.
            Behaviour? overrideAction = ParseAction(Cfg.ForceBehaviour.Value.Trim().ToLowerInvariant());
            // Errands are tried first, and a true result from StartTask ends the method here.
            // Fleeing, a forced behaviour or hunting a knower skip errands altogether.
            if (!Fleeing && !overrideAction.HasValue && !HuntingKnower && StartTask(action, itemRef, wantedTarget, view))
            {
                if (!string.IsNullOrWhiteSpace(say)) TrySay(say);
                PushOverlay();
                return;
            }
            // Precedence is the forced behaviour, then the requested one, then Follow when the
            // action string does not parse.
            Behaviour? requested = ParseAction(action);
            Behaviour next = overrideAction ?? requested ?? Behaviour.Follow;
            // A refused Attack simply becomes Follow.
            if (next == Behaviour.Attack && !CanAttack(out _)) next = Behaviour.Follow;
            // The named player may be missing, in which case FindPlayer's result is used as it is
            // and may be replaced below.
            PlayerControllerB target = wantedTarget;
            // Fleeing overrides even a forced behaviour and always targets fleeFrom.
            if (Fleeing)
            {
                next = Behaviour.Flee;
                target = fleeFrom;
            }                                        // fleeing wins
            else if (HuntingKnower && !overrideAction.HasValue)
            {
                // A knower already being hunted keeps the hunt and its current target, unless a
                // behaviour is forced.
                next = Behaviour.Attack;
                target = Target;
            }             // a knower being hunted stays the target
            // Behaviours that need someone to face fall back to the nearest player when no name
            // matched; Follow and the others keep a null target.
            if (target == null && (next == Behaviour.Attack || next == Behaviour.Lure || next == Behaviour.BlendIn
                                   || next == Behaviour.Stare)) target = Nearest();

            // The emote name is tried in BetterEmotes first and then TooManyEmotes; 0 means
            // neither knows it.
            int emoteNum = BetterEmotesCompat.EmoteNumber(emoteName);
            if (emoteNum == 0) emoteNum = TooManyEmotesCompat.EmoteNumber(emoteName);
            // An Emote action with no recognised emote becomes the pointing emote.
            if (next == Behaviour.Emote && emoteNum == 0) emoteNum = BetterEmotesCompat.EmoteNumber("point");

            // An unfinished errand is only cut short by Attack or Flee, or by a reply without any
            // emote.
            if (IsTask(Current) && !taskDone && next != Behaviour.Attack && next != Behaviour.Flee)
            {
                if (!answering || emoteNum > 0 || next == Behaviour.Emote)
                {
                    // Anything else is queued: a parsed, non-emote request is stored as what to
                    // resume once the errand ends.
                    if (requested.HasValue && next != Behaviour.Emote) { resumeBehaviour = next; resumeTarget = target; }
                    if (!string.IsNullOrWhiteSpace(say)) TrySay(say);
                    PushOverlay();
                    return;
                }
            }
            // An emote plays first and afterEmote holds what follows; a bare Emote action returns
            // to the current behaviour. For example, "follow" with "wave" waves for 4.5 s, then
            // follows.
            if (emoteNum > 0 && next != Behaviour.Attack && next != Behaviour.Flee)
            {
                afterEmote = next == Behaviour.Emote ? Current : next;
                emote = emoteNum;
                // The sign emote always gets text, defaulting to "hi", and a longer 6 s slot than
                // other emotes.
                signText = emoteNum == BetterEmotesCompat.Sign ? (sign.Length > 0 ? sign : "hi") : "";   // the sign emote needs some text
                SetBehaviour(Behaviour.Emote, target ?? Target, emoteNum == BetterEmotesCompat.Sign ? 6f : 4.5f);
            }
            else if (next != Current || target != Target)
                SetBehaviour(next == Behaviour.Emote ? Behaviour.BlendIn : next, target, DefaultDuration(next));
            // Speech and the overlay come after the behaviour change, so what is said matches the
            // new state.
            if (!string.IsNullOrWhiteSpace(say)) TrySay(say);
            PushOverlay();
        }

        /// <summary>
        /// Seconds each behaviour lasts. 0, the default for Attack, BlendIn and Emote, makes
        /// SetBehaviour run it until something replaces it.
        /// </summary>
        private static float DefaultDuration(Behaviour b)
        {
            switch (b)
            {
                case Behaviour.Stare: return UnityEngine.Random.Range(3f, 7f);
                case Behaviour.Flee: return UnityEngine.Random.Range(6f, 10f);
                case Behaviour.Wander: return UnityEngine.Random.Range(20f, 40f);
                case Behaviour.Lure: return 30f;
                case Behaviour.Follow: return 25f;
                case Behaviour.PickUp: return 25f;
                case Behaviour.Drop: return 20f;
                case Behaviour.Entrance: return 60f;
                case Behaviour.GoToShip: return 150f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Picks a behaviour when there is no decided reply. Fleeing and errands are left alone.
        /// </summary>
        private void Scripted()
        {
            PlayerControllerB nearest = Nearest();
            if (Fleeing || IsTask(Current)) return;             // fleeing or busy with an errand: keep going
            bool allowAttack = CanAttack(out string refusal);
            // A 35% attack chance only arises when attacking is allowed, the nearest player is
            // within 20 m, and every other living player except the copied one is over 20 m from
            // that player.
            if (allowAttack && nearest != null && Dist(nearest) < 20f && AlivePlayers().All(o => o == nearest || o == Copied || Vector3.Distance(o.transform.position, nearest.transform.position) > 20f) && UnityEngine.Random.value < 0.35f)
            { LastReason = "scripted: attack (" + refusal + ")"; SetBehaviour(Behaviour.Attack, nearest, 0f); return; }
            float roll = UnityEngine.Random.value;
            // Roll bands: below 0.45 Follow, then up to 0.85 Stare, up to 0.95 Lure, else Wander.
            // A roll of 0.9 gives Lure.
            Behaviour picked = roll < 0.45f ? Behaviour.Follow : roll < 0.85f ? Behaviour.Stare : roll < 0.95f ? Behaviour.Lure : Behaviour.Wander;
            Behaviour? forced = ParseAction(Cfg.ForceBehaviour.Value.Trim().ToLowerInvariant());
            if (forced.HasValue) picked = forced.Value;
            // A forced Attack still has to pass CanAttack.
            if (picked == Behaviour.Attack && !allowAttack) picked = Behaviour.Follow;
            LastReason = "scripted: " + ActionName(picked);
            // Re-picking the running behaviour does nothing, so its timer and movement plan are
            // not restarted.
            if (picked != Current) SetBehaviour(picked, nearest, DefaultDuration(picked));
            PushOverlay();
        }

        /// <summary>
        /// Every behaviour change goes through here. It ends any errand, restarts timing and
        /// movement, and fixes up lure point, attack phase and gaze.
        /// </summary>
        internal void SetBehaviour(Behaviour b, PlayerControllerB target = null, float duration = 0f)
        {
            Behaviour previous = Current;
            ClearTask();                                        // a new behaviour ends any running errand
            if (b == Behaviour.BlendIn || b == Behaviour.Attack || b == Behaviour.Flee
                || b == Behaviour.Entrance || b == Behaviour.GoToShip) sideLockUntil = 0f;
            Current = b;
            Target = target;
            behaviourStarted = Time.time;
            // A duration of 0 or less means no end time.
            behaviourUntil = duration > 0 ? Time.time + duration : float.MaxValue;
            if (b != Behaviour.Emote) emote = 0;
            ResetMovementPlan();
            if (b == Behaviour.Lure && target != null) lurePoint = PickLurePoint(target);
            // The attack phase only starts on entering Attack, so switching targets mid-attack
            // keeps the phase.
            if (b == Behaviour.Attack && previous != Behaviour.Attack) StartAttackPhase();
            // Stare and Emote hold the gaze for their duration, or 5 s when open-ended. Leaving
            // them, or entering Attack or Flee, drops the held look.
            if ((b == Behaviour.Stare || b == Behaviour.Emote) && target != null) LookAtPlayer(target, duration > 0 ? duration : 5f);
            else if (previous == Behaviour.Stare || previous == Behaviour.Emote || b == Behaviour.Attack || b == Behaviour.Flee)
                ClearLook();
        }

        private void TrySay(string text)
        {
            text = text.Trim();
            bool talk = TalkPolicy().talk;
            // Lines are dropped when talk is off, the text is empty or it is too close to a recent
            // line. A missing host or no consent for the copied player also drops them.
            if (!talk || text.Length == 0 || IsRepeat(text)) return;
            HostServices h = HostServices.Instance;
            if (h == null || !h.HasConsent(Copied)) return;
            lastLine = Time.time; lastSay = text;
            saidRecently.Add(text);
            // saidRecently keeps only the last 8 lines for IsRepeat.
            if (saidRecently.Count > 8) saidRecently.RemoveAt(0);
            // When answering someone on the same side within 20 m and standing still, the Masked
            // turns to them for 2.5 s. The reply target is then cleared either way.
            if (replyTo != null && SameSide(replyTo) && Dist(replyTo) < 20f && !Disguise.Moving) LookAtPlayer(replyTo, 2.5f);
            replyTo = null;
            mustTalkWhy = "";
            nextSmallTalk = Time.time + SmallTalkDelay();
            // A prepared early stream is used only for exactly the text it was made for, and only
            // once.
            string stream = earlyStream.Length > 0 && text == earlyText ? earlyStream : "";
            if (stream.Length > 0) earlyStream = "";
            h.Speak(this, text, stream);
        }

        /// <summary>
        /// Replies get a looser filter (0.85 overlap) than unprompted lines (0.6).
        /// </summary>
        private bool IsRepeat(string text)
            => saidRecently.Any(s => Similarity(s, text) >= (replyTo != null ? 0.85f : 0.6f));

        /// <summary>
        /// Overlap coefficient of word sets: shared words over the smaller set. "hey over here"
        /// against "over here now" gives 2/3 ≈ 0.67, a repeat unless replying. Empty text scores 0.
        /// </summary>
        private static float Similarity(string a, string b)
        {
            // Apostrophes split words, so "don't" counts as "don" and "t".
            HashSet<string> Words(string s) => new HashSet<string>(s.ToLowerInvariant().Split(new[] { ' ', ',', '.', '!', '?', '\'' }, StringSplitOptions.RemoveEmptyEntries));
            HashSet<string> wa = Words(a), wb = Words(b);
            if (wa.Count == 0 || wb.Count == 0) return 0f;
            return (float)wa.Intersect(wb).Count() / Math.Min(wa.Count, wb.Count);
        }

        private void SyncVisuals()
        {
            MimicVisualState now = new MimicVisualState
            {
                Hostile = Current == Behaviour.Attack, Sprinting = isSprinting, Crouching = crouching,
                Emote = Current == Behaviour.Emote ? emote : 0, SignText = Current == Behaviour.Emote ? signText : ""
            };
            // The first state is always sent, and later ones only when they differ, so the network
            // sees changes only.
            if (!stateSent || !now.SameAs(sentState)) { stateSent = true; sentState = now; ModNetwork.Instance?.SyncState(Masked, now); }
            // With the overlay on, it refreshes at least about once a second even without
            // decisions.
            if (Cfg.ShowBrainOverlay.Value && Time.time - lastOverlay > 1f) PushOverlay();
        }

        private string AttackLine() { string line = AttackOverlay(); return line.Length > 0 ? line + "\n" : ""; }

        private void PushOverlay()
        {
            if (!Cfg.ShowBrainOverlay.Value) return;
            lastOverlay = Time.time;
            // CanAttack is called here only for its reason text.
            CanAttack(out string attackWhy);
            (bool talk, string talkWhy) = TalkPolicy();
            // Lists each player with suspicion above 1% as name:percent.
            string suspects = string.Join(" ", AlivePlayers().Where(p => Suspicion(p) > 0.01f).Select(p => $"{p.playerUsername}:{Suspicion(p) * 100f:0}"));
            Disguise.DebugText = (Renamed ? Name + " (" + Copied.playerUsername + ")" : Copied.playerUsername) + " | " + CurrentAction() + " " + Target?.playerUsername +
                (heading.Length > 0 ? " -> " + heading : "") + "\n" +
                $"with group {SecondsWithGroup:0}s | {attackWhy}\n" +
                $"stamina {stamina * 100f:0}%{(exhausted ? " (out of breath)" : "")} | " + "talk: " + (talk ? "yes" : "no") + " (" + talkWhy + ")" + " | sus " + suspects + "\n" +
                HabitOverlay() + AttackLine() + ItemsOverlay() + LastReason + "\n" + (lastSay.Length > 0 ? "\"" + lastSay + "\"" : "");
        }

        // ---- being found out ----------------------------------------------------------------------
        private bool FoundOutBy(PlayerControllerB p) => foundOut.Contains((int)p.playerClientId);
        /// <summary>
        /// An accusation counts for 90 s.
        /// </summary>
        private bool RecentlyAccused(PlayerControllerB p) => accusedAt.TryGetValue((int)p.playerClientId, out float t) && Time.time - t < 90f;
        /// <summary>
        /// True only while attacking a living target who has found the Masked out.
        /// </summary>
        private bool HuntingKnower => Current == Behaviour.Attack && Target != null && !Target.isPlayerDead && FoundOutBy(Target);
        private IEnumerable<PlayerControllerB> AliveFoundOut() => AlivePlayers().Where(FoundOutBy);

        private void HeardWarning(PlayerControllerB p, string lower, bool accused)
        {
            // The accusation is stored before the check, so a warning in the same line as an
            // accusation counts.
            if (accused) accusedAt[(int)p.playerClientId] = Time.time;
            // Warning words must match as whole words in the lowercased text.
            bool warns = warningWords.Any(w => Regex.IsMatch(lower, @"\b" + Regex.Escape(w) + @"\b"));
            if (warns && (accused || RecentlyAccused(p) || Suspicion(p) >= 0.3f))
                FoundOut(p, "called you out and told you to stay away");
        }

        /// <summary>
        /// Catches players who looked at the Masked and then ran away from it. Sustained running
        /// counts as being found out when they are already suspicious.
        /// </summary>
        private void WatchRunners(List<PlayerControllerB> alive, float dt)
        {
            foreach (PlayerControllerB p in alive)
            {
                int id = (int)p.playerClientId;
                if (!IsAudience(p) || !SameSide(p)) continue;
                if (SeesMe(p, 30f, 40f)) lastLookedAt[id] = Time.time;
                Vector3 away = p.transform.position - transform.position; away.y = 0;
                Vector3 vel = VelocityOf(p);
                // Running off means within 25 m and faster than 5.2, or sprinting above 3. It also
                // needs a heading within about 53° of straight away (dot above 0.6) and a look at
                // the Masked in the last 6 s.
                bool runningOff = Dist(p) < 25f && away.sqrMagnitude > 0.01f
                                  && (vel.magnitude > 5.2f || (p.isSprinting && vel.magnitude > 3f))
                                  && Vector3.Dot(vel.normalized, away.normalized) > 0.6f
                                  && lastLookedAt.TryGetValue(id, out float looked) && Time.time - looked < 6f;
                if (!runningOff) { runningSince.Remove(id); continue; }
                // The timer starts on the first qualifying frame and resets as soon as the player
                // stops.
                if (!runningSince.TryGetValue(id, out float since)) runningSince[id] = since = Time.time;
                if (Time.time - since < 1.5f) continue;           // a moment of it, not a startled step back
                if (FoundOutBy(p)) continue;                      // already out
                // An accusation in the last 90 s or suspicion of at least 0.4 exposes the Masked.
                // Otherwise suspicion grows by 0.05 per second of running.
                if (RecentlyAccused(p) || Suspicion(p) >= 0.4f) FoundOut(p, "called you a mimic and are running away from you");
                else { AddSuspicion(p, 0.05f * dt); AddEvent(p.playerUsername + " is running away from you", "runaway" + id, 15f); }
            }
        }

        private void FoundOut(PlayerControllerB p, string how)
        {
            int id = (int)p.playerClientId;
            // HashSet.Add returns false for a known id, so logging and the event happen once per
            // player.
            if (!foundOut.Add(id)) return;                        // only once per player
            // A knower is also put in knowsTruth and pinned at full suspicion.
            knowsTruth.Add(id); suspicion[id] = 1f;
            Plugin.Log.LogInfo(Copied.playerUsername + "'s Masked: " + p.playerUsername + " found it out (" + how + ")");
            AddEvent(p.playerUsername + " figured out what you are: they " + how + ". Pretending is pointless now.");
        }

        private void HuntIfFoundOut()
        {
            // Nothing happens when attacks are disabled, the Masked is already attacking or
            // fleeing, or it is in a special animation.
            if (Cfg.NoAttack.Value || Current == Behaviour.Attack || Fleeing || Masked.inSpecialAnimation) return;
            // Picks the closest living knower on the same side within 25 m.
            PlayerControllerB who = AliveFoundOut().Where(p => SameSide(p) && Dist(p) < 25f).OrderBy(Dist).FirstOrDefault();
            if (who == null) return;                                 // no knower nearby on this side
            // A running errand is closed as given up before the attack replaces it.
            if (IsTask(Current)) FinishTask(TaskGaveUp(), null);
            SetBehaviour(Behaviour.Attack, who, 0f);
            PushOverlay();
        }

        // ---- habits -------------------------------------------------------------------------------
        private bool HabitMoving
        {
            // Horizontal agent speed only; a missing or disabled agent counts as not moving.
            get { NavMeshAgent a = Masked.agent; if (a == null || !a.enabled) return false; Vector3 v = a.velocity; v.y = 0; return v.magnitude > HabitRecorder.MovingSpeed; }
        }

        /// <summary>
        /// Builds the same situation flags the recorder files clips under, so Pick can match a clip
        /// to the moment.
        /// </summary>
        private HabitRecorder.Situation MySituation()
        {
            HabitRecorder.Situation s = HabitRecorder.Situation.None;
            if (HabitMoving) s |= HabitRecorder.Situation.Moving;
            if (!Masked.isOutside) s |= HabitRecorder.Situation.Inside;
            if (AlivePlayers().Any(p => IsAudience(p) && SameSide(p) && Dist(p) < 8f)) s |= HabitRecorder.Situation.Group;
            if (HabitRecorder.NearLoot(transform.position)) s |= HabitRecorder.Situation.Loot;
            // The voice component is looked up lazily and cached.
            if (voice == null) voice = GetComponent<MimicVoice>();
            if (voice != null && voice.Speaking) s |= HabitRecorder.Situation.Talking;
            return s;
        }

        /// <summary>
        /// Elapsed clip time times the sample rate; this can exceed the frame count once the clip
        /// is over.
        /// </summary>
        private int HabitFrameIndex => (int)((Time.time - habitStart) * HabitRecorder.SampleRate);

        private bool StartHabit()
        {
            // Even with habits on, about 20% of calls decline to start one.
            if (!Cfg.CopyHabits.Value || UnityEngine.Random.value > 0.8f) return false;
            HabitRecorder.Clip c = HabitRecorder.Pick(Copied, MySituation());
            if (c == null) return false;
            // habitAppliedFrame -1 makes the first body step replay jumps from frame 0.
            habit = c; habitStart = Time.time; habitAppliedFrame = -1; habitBaseYaw = transform.eulerAngles.y;
            habitMismatchSince = -1f; habitPoint = null; habitPlayer = null;
            HabitLook();
            return true;
        }

        private void StopHabit()
        {
            habit = null; habitCrouch = false; habitSprint = false; habitPoint = null; habitPlayer = null;
        }

        // Keeps the clip going, re-anchors it while it holds, and gives up when reality changed shape
        // (the take was recorded outside or in; the copy is not).
        private bool HabitGaze()
        {
            // The clip ends when its look was replaced by something else, it runs out, or the
            // inside/outside state has differed for over 0.6 s.
            if (habit == null) return false;
            // Holding means the current look is still the one HabitLook last set.
            bool holding = (habitPlayer != null && lookPlayer == habitPlayer)
                           || (habitPoint != null && lookPlayer == null && lookPoint.HasValue && lookPoint.Value == habitPoint.Value);
            bool rightPlace = (MySituation() & HabitRecorder.Situation.Inside) == (habit.Situation & HabitRecorder.Situation.Inside);
            if (rightPlace) habitMismatchSince = -1f;
            else if (habitMismatchSince < 0f) habitMismatchSince = Time.time;
            bool finished = HabitFrameIndex >= habit.Frames.Length;
            if (!holding || finished || (habitMismatchSince >= 0f && Time.time - habitMismatchSince > 0.6f))
            { StopHabit(); if (finished) nextIdleLook = Time.time + UnityEngine.Random.Range(0.2f, 1.2f); return false; }
            HabitLook();
            return true;
        }

        // Point the takes at a fellow of the group that is there; fall back to a world spot that keeps
        // the recorded yaw pointing the way they faced. Each look is held for 0.8 s.
        private void HabitLook()
        {
            if (habit == null) return;
            // Clamping lets a just-finished clip still read its last frame.
            HabitRecorder.Frame f = habit.Frames[Mathf.Clamp(HabitFrameIndex, 0, habit.Frames.Length - 1)];
            if (f.AtPlayer)
            {
                // At-player frames aim at the nearest group member within 15 m, and fall through
                // to a world point if none is there.
                PlayerControllerB near = AlivePlayers().Where(p => IsAudience(p) && SameSide(p) && Dist(p) < 15f).OrderBy(Dist).FirstOrDefault();
                if (near != null)
                {
                    // An existing look at that player is extended rather than re-issued.
                    if (lookPlayer != near) LookAtPlayer(near, 0.8f); else lookPlayerUntil = Time.time + 0.8f;
                    habitPlayer = near; habitPoint = null; return;
                }
            }
            habitPlayer = null;
            bool moving = (habit.Situation & HabitRecorder.Situation.Moving) != 0;
            float baseYaw = habitBaseYaw;
            // Moving clips take their base yaw from current travel above 0.5 m/s, so the recorded
            // turn stays relative to the walking direction.
            if (moving && Masked.agent != null && Masked.agent.velocity.sqrMagnitude > 0.25f)
                baseYaw = Yaw(Masked.agent.velocity);
            Vector3 dir = Quaternion.Euler(f.Pitch, baseYaw + f.Yaw, 0f) * Vector3.forward;
            // The gaze target is a point 6 m from the head along the frame's pitch and yaw.
            Vector3 point = Head + dir * 6f;
            // A point within 4° of the last one sent is not re-sent within 0.2 s while moving, or
            // 0.5 s standing; its hold is extended instead.
            if (habitPoint.HasValue && lookPoint.HasValue && lookPoint.Value == habitPoint.Value
                && Vector3.Angle(point - Head, habitPoint.Value - Head) < 4f)
            {
                if (Time.time - habitPointSentAt < (moving ? 0.2f : 0.5f)) { lookPointUntil = Time.time + 0.8f; return; }
            }
            LookAtPoint(point, 0.8f);
            habitPoint = point; habitPointSentAt = Time.time;
        }

        /// <summary>
        /// Body habits only run during calm behaviours, never while fleeing, animating or hunting a
        /// knower.
        /// </summary>
        private bool HabitBodyAllowed => (Current == Behaviour.BlendIn || Current == Behaviour.Wander
                                          || Current == Behaviour.Follow || Current == Behaviour.Stare)
                                         && !Fleeing && !Masked.inSpecialAnimation && !HuntingKnower;

        // Drives crouch, sprint and jumps from the clip's frames.
        private void HabitBodyStep()
        {
            if (habit == null || !HabitBodyAllowed) { habitCrouch = false; habitSprint = false; return; }
            int idx = HabitFrameIndex;
            // A clip past its end stops crouch and sprint but leaves clearing to HabitGaze.
            if (idx >= habit.Frames.Length) { habitCrouch = false; habitSprint = false; return; }
            HabitRecorder.Frame f = habit.Frames[idx];
            habitCrouch = f.Crouch;
            // Sprint is copied only from clips recorded while moving.
            habitSprint = f.Sprint && (habit.Situation & HabitRecorder.Situation.Moving) != 0;
            // Every jump frame since the last applied one fires, so jumps are not lost to frame
            // skips; the 0.7 s cooldown in HabitJump thins bursts.
            for (int i = Mathf.Max(0, habitAppliedFrame + 1); i <= idx; i++)
                if (habit.Frames[i].Jump) HabitJump();
            habitAppliedFrame = idx;
        }

        private void HabitJump()
        {
            // No hop while crouching, out of breath, slowed by a hazard, animating, or while the
            // last one (0.7 s: the 0.15 s crouch and about 0.54 s in the air) is still running.
            if (crouching || exhausted || Time.time - lastHabitJump < 0.7f || HazardSpeedFactor < 0.99f || Masked.inSpecialAnimation) return;
            lastHabitJump = Time.time;
            // Each hop costs 8% stamina, floored at 0.
            stamina = Mathf.Max(0f, stamina - 0.08f);     // a hop is not a sprint
            ModNetwork.Instance?.MimicJump(Masked);
        }

        private string HabitOverlay()
            => !Cfg.CopyHabits.Value ? "" : $"habits: {HabitRecorder.ClipCount(Copied)} clips{(habit != null ? $", playing {habit.Situation}" : "")}\n";

        // ---- caution + hazard recognition -----------------------------------------------------------
        private static void FindHazards()
        {
            // The mine and web lists are static and rescanned at most every 2 s, shared by every
            // brain.
            if (Time.time - hazardsFoundAt < 2f) return;
            hazardsFoundAt = Time.time;
            mines.Clear(); mines.AddRange(UnityEngine.Object.FindObjectsOfType<Landmine>());
            webs.Clear();
            foreach (SandSpiderAI s in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>())
                foreach (SandSpiderWebTrap w in s.webTraps) if (w != null) webs.Add(w);
        }

        /// <summary>
        /// Only activated, unexploded mines count.
        /// </summary>
        private static bool Live(Landmine m) => m != null && !m.hasExploded && m.mineActivated;

        // A web occupies its own footprint: from the anchor it spreads along the web's forward axis.
        private static (Vector3 a, Vector3 b) WebEnds(SandSpiderWebTrap w)
        {
            Transform anchor = w.transform.parent != null ? w.transform.parent : w.transform;
            // The parent is preferred as anchor, and the web extends zScale × 4 along its forward
            // axis.
            return (anchor.position, anchor.position + anchor.forward * (w.zScale * 4f));
        }

        // Hurrying misses hazards more often.
        private void NoticeHazards()
        {
            FindHazards();
            bool fast = isSprinting || Current == Behaviour.Attack || Current == Behaviour.Flee;
            // Hurrying multiplies the miss chance by 2.5. HazardMistakes 0.2 gives 0.5 when
            // sprinting, and webs take a further ×1.8, clamped to 1.
            float miss = Mathf.Clamp01(Cfg.HazardMistakes.Value * (fast ? 2.5f : 1f));
            foreach (Landmine m in mines)
                if (Live(m) && !noticedHazards.Contains(m)) Look(m, m.transform.position + Vector3.up * 0.1f, miss);
            foreach (SandSpiderWebTrap w in webs)
                if (w != null && !noticedHazards.Contains(w)) Look(w, w.centerOfWeb.position, Mathf.Clamp01(miss * 1.8f));
        }

        private void Look(UnityEngine.Object hazard, Vector3 point, float missChance)
        {
            float d = Vector3.Distance(transform.position, point);
            hazardLooks.TryGetValue(hazard, out int n);
            // Each hazard gets at most two looks: one inside NoticeRange, one inside 3 m. If both
            // miss, it is never noticed.
            bool lookDue = (n == 0 && d < NoticeRange) || (n == 1 && d < 3f);   // one glance, then one close look
            if (!lookDue) return;
            // sight needs line of sight (walls stop it)
            if (Physics.Linecast(Head, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
            // A look is only counted once the line of sight is clear.
            hazardLooks[hazard] = n + 1;
            if (UnityEngine.Random.value < missChance) return;          // looked, did not notice
            noticedHazards.Add(hazard);
            // A newly noticed hazard drops the current detour so routing is re-evaluated.
            detour = null;
            if (hazard is Landmine && AlivePlayers().Any(p => IsAudience(p) && SameSide(p) && Dist(p) < 15f))
                AddEvent($"you noticed a landmine {d:0} m away (walk around it; you could warn the others)", "mine-seen", 30f);
        }

        // Where the Masked should really go: the given target, unless a noticed hazard is near it, or
        // sits across the straight route.
        internal Vector3 HazardSafeDestination(Vector3 target)
        {
            // While frozen on a mine the destination is the current spot.
            if (Time.time < frozenOnMineUntil) return transform.position;   // frozen on a mine
            if (noticedHazards.Count == 0) return target;
            // Pruning happens only here, and only when something has been noticed.
            noticedHazards.RemoveWhere(h => h == null || (h is Landmine m && !Live(m)));   // forget destroyed mines
            foreach (UnityEngine.Object hz in noticedHazards)
            {
                if (!(hz is Landmine m)) continue;
                Vector3 mine = m.transform.position;
                // A target within MineAvoidRange of a mine, and within 2 m of its height, is
                // pushed out to MineAvoidRange + 0.3 m from it. The push uses a NavMesh point
                // within 1.5 m, or leaves the target unchanged when none is found.
                if (FlatDistance(target, mine) < MineAvoidRange && Mathf.Abs(target.y - mine.y) < 2f)
                {
                    Vector3 away = Flat(target - mine);
                    // A target right on the mine takes the direction from the mine to the Masked,
                    // then world forward.
                    if (away.sqrMagnitude < 0.01f) away = Flat(transform.position - mine);
                    if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                    if (TryNavPoint(mine + away.normalized * (MineAvoidRange + 0.3f), 1.5f, out Vector3 clear)) target = clear;
                }
            }
            // Going around a mine must not turn into dancing around it: while a chosen detour is still
            // ahead and serves the same target, keep it.
            if (detour.HasValue && FlatDistance(transform.position, detour.Value) >= 0.8f && FlatDistance(target, detourFor) <= 2.5f)
                return detour.Value;
            // The old detour is dropped once within 0.8 m of it, or when the target moved more
            // than 2.5 m from the one it served.
            detour = null;
            // Check the path ahead for noticed hazards and route around the first one in the way.
            if (!Masked.agent.isOnNavMesh || !NavMesh.CalculatePath(transform.position, target, -1, hazardPath)) return target;
            Vector3[] c = hazardPath.corners;
            float len = 0f;
            // Only about the first 15 m of path is checked; the segment that crosses 15 m is still
            // included.
            for (int i = 1; i < c.Length && len < 15f; i++)
            {
                Vector3 s0 = c[i - 1], s1 = c[i];
                len += Vector3.Distance(s0, s1);
                foreach (UnityEngine.Object hz in noticedHazards)
                {
                    // The first hazard found on the earliest blocked segment decides the detour,
                    // which is remembered with its target.
                    Vector3? around = hz is Landmine mm ? AroundMine(s0, s1, mm.transform.position)
                                    : hz is SandSpiderWebTrap w ? AroundWeb(s0, s1, w) : null;
                    if (around == null) continue;
                    detour = around; detourFor = target;
                    return around.Value;
                }
            }
            return target;
        }
    }
}
