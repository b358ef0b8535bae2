/*
 * Runs one Masked mimic's perception and decision loop on each AI interval. Tick calls Perceive
 * and the reactive checks first, so the suspicion and events they record are in place before
 * Decide, then runs, aims and syncs whatever behaviour is current. Decide either posts a context
 * built by BuildContext to the host's "/decide" endpoint and applies the answer in a callback, or
 * falls back to Scripted. The methods share the suspicion map, the event list with its serial
 * counters, and the request flags requestPending, pendingIsReply, pendingRequests and requestSeq,
 * which keep at most one question per mimic in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Coroner;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

namespace PlayerMimics
{
    internal sealed partial class MimicBrain : MonoBehaviour
    {
        /// <summary>
        /// Radius in metres: while any same-side audience member is within it, Perceive adds each
        /// interval's dt to SecondsWithGroup.
        /// </summary>
        private const float WithGroup = 25f;

        /// <summary>
        /// Cover survives a kill only when no living witness is left once the victim and dead
        /// witnesses are dropped; CoverBlown is then cleared and behaviour resets to BlendIn.
        /// Otherwise every remaining witness gets a full 1.0 of suspicion. Both branches raise an
        /// event with decideNow. Example: witnesses {A, victim} with A alive leaves {A}, so A gets
        /// 1.0 and is named.
        /// </summary>
        internal void OnKilled(PlayerControllerB victim)
        {
            attackWitnesses.Remove(victim);             // the body is the victim, not a witness of the attack
            attackWitnesses.RemoveWhere(p => p == null || p.isPlayerDead);  // witnesses that died since don't count
            if (attackWitnesses.Count == 0)
            {
                CoverBlown = false;
                SetBehaviour(Behaviour.BlendIn, null);
                AddEvent($"You killed {victim.playerUsername} with nobody else watching. Your cover is intact: act normal. " +
                         $"If anyone asks where {victim.playerUsername} is, you don't know.", decideNow: true);
            }
            else
            {
                foreach (var w in attackWitnesses) AddSuspicion(w, 1.0f);
                AddEvent($"You killed {victim.playerUsername}. " +
                         $"{string.Join(", ", attackWitnesses.Select(w => w.playerUsername))} saw it.", decideNow: true);
            }
            // In the witnessed branch CoverBlown is not set here, so the log reports whatever
            // value it already had.
            Plugin.Log.LogInfo($"{Copied.playerUsername}'s Masked killed {victim.playerUsername}; " +
                $"{(CoverBlown ? "seen by " + string.Join(", ", attackWitnesses.Select(w => w.playerUsername)) : "nobody saw it")}");
        }

        /// <summary>
        /// Does nothing once the Masked is dead. The order matters: perception and the hazard,
        /// hunt, scrap, ambush and shut-out checks run before Decide, and Run, Gaze and SyncVisuals
        /// run last so they act on the behaviour chosen this tick.
        /// </summary>
        internal void Tick()
        {
            if (Masked.isEnemyDead) return;

            // dt is the AI interval, not frame time, so every per-second rate in Perceive is
            // measured in AI time.
            float dt = Masked.AIIntervalTime;
            Perceive(dt);
            NoticeHazards();
            HuntIfFoundOut();
            GrabScrapInPassing();
            Ambush();
            NoticeShutOut();
            RandomClip();

            // Decides on schedule, or early when urgent, but never sooner than 1.5 s after the
            // last backend decision. Example: lastDecisionAt 10, urgent at 10.8, decides at 11.5.
            if (Time.time >= nextDecision || (urgent && Time.time >= lastDecisionAt + 1.5f)) Decide();
            // BlendIn and Attack never time out. A task that runs out gives up; an expired Emote
            // switches to afterEmote and any other behaviour to BlendIn, both keeping Target.
            if (Time.time >= behaviourUntil && Current != Behaviour.BlendIn && Current != Behaviour.Attack)
            {
                // A task that ran out of time gives up.
                if (IsTask(Current)) FinishTask(TaskGaveUp());
                else SetBehaviour(Current == Behaviour.Emote ? afterEmote : Behaviour.BlendIn, Target);
            }
            Run();
            Gaze();
            SyncVisuals();
        }

        /// <summary>
        /// Updates per-player state from what living players can see. Suspicion fades by 0.005 per
        /// second unless the player is in knowsTruth, where it is pinned at 1, so a full 1.0 takes
        /// 200 s to fade. The checks then cover emotes and signs, mid-range staring, the real
        /// player or a twin seen in the same view, meeting the crew again and attack witnesses.
        /// </summary>
        private void Perceive(float dt)
        {
            var players = AlivePlayers().ToList();

            // Playing normally with the crew.
            if (players.Any(p => IsAudience(p) && SameSide(p) && Dist(p) < WithGroup)) SecondsWithGroup += dt;

            TrackPlayerMotion(players);

            // A question the mimic has not answered is dropped 15 s after replyAt.
            if (replyTo != null && Time.time - replyAt > 15f) replyTo = null;

            // Suspicion forgets over time unless the player already knows the truth.
            foreach (int id in suspicion.Keys.ToList())
                suspicion[id] = knowsTruth.Contains(id) ? 1f : Mathf.Max(0f, suspicion[id] - 0.005f * dt);

            foreach (var p in players)
            {
                if (!SameSide(p) || (p == Copied && !Solo)) continue;
                if (Dist(p) > 30f) continue;

                if (p.performingEmote && SeesMe(p, 15f, 25f))
                {
                    // The animator's emote number is reduced modulo 1000 before it is matched
                    // against the sign and the BetterEmotes name table.
                    int emoteNumber = p.playerBodyAnimator.GetInteger("emoteNumber") % 1000;
                    if (emoteNumber == BetterEmotesCompat.Sign)
                    {
                        string text = SignText(p);
                        AddEvent($"{p.playerUsername} is holding up a sign at you" + (text.Length > 0 ? $" that says \"{text}\"" : ""),
                                 cooldownKey: $"sign{p.playerClientId}", 8f, decideNow: true);
                        // Scaled by dt, so with dt 0.2 each tick the sign stays up adds 0.15.
                        AddSuspicion(p, 0.15f * dt * 5f);
                    }
                    else if (emoteNumber > 0 && emoteNumber < BetterEmotesCompat.EmoteNames.Length)
                        AddEvent($"{p.playerUsername} is doing the {BetterEmotesCompat.EmoteNames[emoteNumber]} emote near you", cooldownKey: $"emote{p.playerClientId}", 20f, decideNow: false);
                    else
                    {
                        // Numbers outside the BetterEmotes table go to the TooManyEmotes lookup; a
                        // null there means no event.
                        string other = TooManyEmotesCompat.PlayerEmote(p);
                        if (other != null) AddEvent($"{p.playerUsername} is doing the {other} emote near you", cooldownKey: $"emote{p.playerClientId}", 20f, decideNow: false);
                    }
                }
                // Being looked at from mid range slowly raises suspicion.
                if (Dist(p) > 6f && Dist(p) < 14f && SeesMe(p, 14f, 10f) && Current != Behaviour.Flee)
                {
                    // At 0.03 per second, ten seconds of being watched from 6 to 14 m adds 0.3. It
                    // is skipped while fleeing.
                    AddSuspicion(p, 0.03f * dt);
                }
            }

            WatchRunners(players, dt);

            // Someone who sees the Masked and the real player at the same time.
            if (!Copied.isPlayerDead && Copied.isPlayerControlled && SameSide(Copied) && Dist(Copied) < 30f && !Solo && !Renamed)
            {
                // The copied player's camera position stands in for their head, the point a
                // witness must also see.
                Vector3 realHead = Copied.gameplayCamera.transform.position;
                foreach (var p in players)
                {
                    if (p == Copied) continue;
                    if (!SeesMe(p, 30f, 50f)) continue;
                    if (!Sees(p, realHead, 30f, 50f)) continue;
                    // The event has a 20 s cooldown per player, but the 0.5 of suspicion is added
                    // on every tick the player keeps seeing both.
                    AddSuspicion(p, 0.5f);
                    AddEvent($"{p.playerUsername} can see you AND the real {Copied.playerUsername} at the same time!",
                             cooldownKey: "seenwithreal" + p.playerClientId, 20f, decideNow: true);
                }
            }

            // Seen alongside ANOTHER mimic of the same copy.
            foreach (var other in All)
            {
                // Only live twins copying the same player, on the same inside or outside side and
                // within 30 m, count.
                if (other == this || other == null || other.Masked == null || other.Masked.isEnemyDead) continue;
                if (other.Copied != Copied) continue;
                if (other.Masked.isOutside != Masked.isOutside) continue;
                if (Vector3.Distance(other.transform.position, transform.position) > 30f) continue;
                foreach (var p in players)
                {
                    if (!IsAudience(p) || !SeesMe(p, 30f, 50f) || !Sees(p, other.Head, 30f, 50f)) continue;
                    AddSuspicion(p, 0.4f);
                    AddEvent($"{p.playerUsername} can see you AND another {Copied.playerUsername} at the same time! Get away from the other one.",
                             cooldownKey: "seenwithtwin" + p.playerClientId, 20f, decideNow: true);
                }
            }

            // Separated earlier: the first crew member met again gets a casual line.
            if (reassureOnContact)
            {
                // The friend must be audience, not the copied player, on the same side, within 15
                // m and seeing the mimic. The flag is cleared at once, so the line is given only
                // once.
                var friend = players.FirstOrDefault(p => IsAudience(p) && p != Copied && SameSide(p) && Dist(p) < 15f && SeesMe(p, 15f, 60f));
                if (friend != null)
                {
                    reassureOnContact = false;
                    AddEvent($"You just found {friend.playerUsername} again after getting separated " +
                             "(the real you died alone earlier; never say so).", decideNow: true);
                    MustTalk("you just found the crew again: say something casual, like you got lost", 15f);
                }
            }

            // Any crew member who sees the Masked swing counts as a witness.
            if (Current == Behaviour.Attack && lunging)
                foreach (var p in players)
                    if (IsAudience(p) && SameSide(p) && SeesMe(p, 50f, 60f)) attackWitnesses.Add(p);

            PerceiveThreats();
        }

        /// <summary>
        /// Finds the sign text through a fixed transform path on the player model. If the node or
        /// its TextMeshPro is missing it returns an empty string, never null, so callers test
        /// Length.
        /// </summary>
        private static string SignText(PlayerControllerB p)
        {
            Transform sign = p.transform.Find("ScavengerModel/metarig/Sign/Text");
            TextMeshPro label = sign != null ? sign.GetComponent<TextMeshPro>() : null;
            return label != null ? label.text.Trim() : "";
        }

        /// <summary>
        /// Avoids a second request: if one is in flight and either nothing needs answering or the
        /// in-flight request is already a reply, it only sets redecide. The callback then decides
        /// again, but only if replyTo is still set.
        /// </summary>
        private void DecideSoon()
        {
            if (requestPending && (replyTo == null || pendingIsReply)) { redecide = true; return; }
            Decide();
        }

        /// <summary>
        /// Reschedules first, so a skipped round still waits a full interval. The interval is
        /// multiplied by 2.5 when quiet and by a random 0.8 to 1.2. Example: interval 4 and quiet
        /// gives 10 s, so 8 to 12 s. With the backend online it posts the context; otherwise it
        /// calls Scripted.
        /// </summary>
        private void Decide()
        {
            bool wasUrgent = urgent; urgent = false;
            // Quiet means not urgent, no event since the last decision (eventSerial equals
            // decidedSerial), nobody to answer and no forced-talk window.
            bool quiet = !wasUrgent && eventSerial == decidedSerial && replyTo == null && Time.time >= mustTalkUntil;
            nextDecision = Time.time + Cfg.DecisionInterval.Value * (quiet ? 2.5f : 1f) * UnityEngine.Random.Range(0.8f, 1.2f);
            if (Current == Behaviour.Emote && Time.time < behaviourUntil) return;      // he's in the middle of a gesture
            HostServices host = HostServices.Instance;
            if (quiet && NothingToThinkAbout()) return;

            if (Cfg.UseLlm.Value && host != null && host.AiOnline)
            {
                bool answering = replyTo != null;
                // cede: a reply is owed while a non-reply request is in flight. Bumping requestSeq
                // below makes that older answer stale when it arrives.
                bool cede = requestPending && answering && !pendingIsReply;
                if (requestPending && !cede) return;              // one question at a time
                // Up to three requests may be outstanding. A ceded one still counts until its
                // callback runs.
                if (!cede && pendingRequests >= 3) return;        // backend is busy: try again later
                requestPending = true; pendingIsReply = answering; pendingRequests++;
                // The callback compares its captured seq with requestSeq to spot a superseded
                // answer.
                int seq = ++requestSeq;
                lastDecisionAt = Time.time;
                lastThoughtAt = Time.time;
                // Marks the current events as seen, so the next quiet check only notices newer
                // ones.
                decidedSerial = eventSerial;
                JObject ctx = BuildContext(out var view);
                ctx["mimic"] = Masked.NetworkObjectId.ToString();
                if (Cfg.CollectTrainingData.Value) ctx["collect"] = true;    // host decides + records this context
                JObject voiceRequest = host.VoiceRequest(this);
                if (voiceRequest != null) ctx["voice"] = voiceRequest;
                host.Post("/decide", ctx, 30, result =>
                {
                    pendingRequests--;
                    string stream = result?.Value<string>("stream") ?? "";
                    // A superseded answer leaves requestPending set, because the newer request
                    // still owns it, and cancels any line it had started streaming.
                    if (seq != requestSeq) { if (stream.Length > 0) host.CancelLine(stream); return; }   // superseded by a newer question
                    requestPending = false;
                    // this == null uses Unity's destroyed-object check; a destroyed or dead mimic
                    // drops the answer and its stream.
                    if (this == null || Masked == null || Masked.isEnemyDead) { if (stream.Length > 0) host.CancelLine(stream); return; }
                    if (result == null)
                    {
                        // A null result falls back to Scripted. Results flagged stale are not
                        // applied at all.
                        Scripted();
                    }
                    else if (result.Value<bool?>("stale") != true)
                    {
                        if (Cfg.LogPrompts.Value)
                            Plugin.Log.LogInfo($"[decide] prompt:\n{result.Value<string>("prompt")}\n[decide] answer: {result.Value<string>("raw")}");
                        string early = result.Value<string>("say") ?? "";
                        // The early say text and its stream are stored before Apply so Apply can
                        // use the line already streaming. Whatever stream is still in earlyStream
                        // afterwards is cancelled, and both fields are cleared.
                        earlyStream = stream; earlyText = early.Trim();
                        OntoMe(result.Value<string>("onto_you") ?? "");
                        Apply(result.Value<string>("action") ?? "", result.Value<string>("target") ?? "",
                              result.Value<string>("item") ?? "", early,
                              result.Value<string>("emote") ?? "", result.Value<string>("sign_text") ?? "",
                              result.Value<string>("reason") ?? "", view, answering);
                        if (earlyStream.Length > 0) host.CancelLine(earlyStream);
                        earlyStream = earlyText = "";
                    }
                    // The extra decision runs only if someone still needs an answer.
                    if (redecide)
                    {
                        redecide = false;
                        if (replyTo != null) Decide();
                    }
                });
                return;
            }

            // Reached when the backend is disabled or offline.
            Scripted();
        }

        // A calm moment with nothing new: skip the round trip.
        private bool NothingToThinkAbout()
        {
            // Returning true skips the round trip. Yielding to another mimic that is waiting on a
            // reply comes first and overrides the 25 s limit. Otherwise it skips only when a
            // thought came within 25 s, no task, attack or talk is pending, the behaviour is
            // BlendIn or Follow, and crew is within 40 m.
            HostServices host;
            // Another copy is waiting on a reply: let it have the backend.
            if (Cfg.UseLlm.Value && (host = HostServices.Instance) is not null && host.AiOnline && !requestPending
                && All.Any(b => b != this && b != null && b.requestPending && b.pendingIsReply)) return true;
            if (Time.time - lastThoughtAt > 25f) return false;
            if (IsTask(Current) || CanAttack(out _) || TalkPolicy().talk) return false; // a decision has something to decide
            if (Current is not (Behaviour.BlendIn or Behaviour.Follow)) return false;
            // With no crew within 40 m it returns false, so the decision goes ahead.
            return Crew(40f).Any();
        }

        /// <summary>
        /// Handles a player the backend says is onto the mimic. The name must match exactly, case
        /// included, unlike FindPlayer. At 0.3 or more, or after a recent accusation, the player
        /// has found it out; otherwise 0.35 is added. Example: 0.1 rises to 0.45, so the next
        /// mention triggers FoundOut.
        /// </summary>
        private void OntoMe(string name)
        {
            var p = AlivePlayers().FirstOrDefault(x => x.playerUsername == name);
            if (p == null || !IsAudience(p)) return;
            if (Suspicion(p) >= 0.3f || RecentlyAccused(p))
            {
                FoundOut(p, "made it clear they know");
                return;
            }
            AddSuspicion(p, 0.35f);
        }

        /// <summary>
        /// Describes the real player for a renamed mimic: dead or not controlled, the only other
        /// player when Solo, or alive at a location.
        /// </summary>
        private string RenamedContext()
        {
            string real = Copied.playerUsername;
            if (Copied.isPlayerDead || !Copied.isPlayerControlled)
                return $"you have {real}'s looks and voice; {real} is dead";
            if (Solo)
                return $"{real} is the only other player here, {Dist(Copied):0} m away. They're the friend you're playing with " +
                       "this round: stay with them, talk to them and answer them like a friend would";
            return $"you have {real}'s looks and voice; {real} is alive, " + GameContext.Where(Copied);
        }

        /// <summary>
        /// Builds the JSON for /decide. The real-player line is picked in this order: renamed,
        /// dead, other side, solo and found out, solo, then nearby. Players are listed nearest
        /// first within 60 m, leaving out the copied player unless Solo or Renamed. view comes back
        /// from AddItemContext for Apply to resolve items.
        /// </summary>
        private JObject BuildContext(out Dictionary<string, GrabbableObject> view)
        {
            bool canAttack = CanAttack(out string attackReason);
            string where = GameContext.Where(transform.position, !Masked.isOutside);
            string real = Renamed ? RenamedContext()
                : Copied.isPlayerDead || !Copied.isPlayerControlled
                    ? $"the real {Copied.playerUsername} is dead (only you know); never mention dying or coming back"
                : !SameSide(Copied)
                    ? $"the real {Copied.playerUsername} is alive, " + GameContext.Where(Copied)
                : Solo && FoundOutBy(Copied)
                    ? $"the real {Copied.playerUsername} is the only other player here, {Dist(Copied):0} m " +
                      "away, and they figured out you're a Masked"
                : Solo
                    ? $"the real {Copied.playerUsername} is the only other player here, {Dist(Copied):0} m away. They're the friend you're " +
                      "playing with this round: stay with them, talk to them and answer them like a friend would"
                : $"the real {Copied.playerUsername} is alive, {Dist(Copied):0} m away from you";

            var players = new JArray();
            foreach (var p in AlivePlayers().OrderBy(x => Dist(x)))
            {
                if (Dist(p) > 60f) continue;
                if (p == Copied && !Solo && !Renamed) continue;
                // alone: no living player other than p and the copied player is within 20 m of p.
                // alone_with_you also needs p within 25 m of the mimic.
                bool alone = AlivePlayers().All(o => o == p || o == Copied ||
                                                     Vector3.Distance(o.transform.position, p.transform.position) > 20f);
                players.Add(new JObject
                {
                    ["name"] = p.playerUsername,
                    ["distance_m"] = Mathf.RoundToInt(Dist(p)),
                    ["location"] = GameContext.Where(p),
                    ["looking_at_you"] = SeesMe(p, 40f, 20f),
                    ["holding"] = p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.itemProperties.itemName : "nothing",
                    ["health"] = p.health,
                    ["sprinting"] = p.isSprinting,
                    ["suspicion_of_you"] = Mathf.RoundToInt(Suspicion(p) * 100f),
                    ["alone_with_you"] = alone && Dist(p) < 25f,
                });
                if (OthersWith(p) > 0) ((JObject)players.Last)["another_masked_is_with_them"] = true;
            }

            var (talkAllowed, talkWhy) = TalkPolicy();
            // Each event is sent with its age rounded to whole seconds, e.g. "12s ago: ...".
            var recent = new JArray(events.Select(e => $"{Mathf.RoundToInt(Time.time - e.Time)}s ago: {e.Text}"));
            var allowed = new JArray("blend_in", "follow", "stare", "wander", "lure", "flee", "emote");
            // attack is offered only when CanAttack passes. The list is also passed to
            // AddItemContext.
            if (canAttack) allowed.Add("attack");
            // Maps normalizedTimeOfDay 0 to 1 onto the hours 6 to 24, so 0.5 gives 15. It uses 12
            // when there is no TimeOfDay.
            float hour = TimeOfDay.Instance != null ? 6f + TimeOfDay.Instance.normalizedTimeOfDay * 18f : 12f;

            var ctx = new JObject
            {
                ["key"] = HostServices.PlayerKey(Copied),
                ["name"] = Copied.playerUsername,
                ["as_name"] = Renamed ? Name : "",
                ["you"] = new JObject
                {
                    ["copying"] = Renamed ? "nobody: you're a player called " + Name : Copied.playerUsername,
                    ["location"] = where,
                    ["holding"] = "nothing",
                    ["inventory"] = "",
                    ["real_player"] = real,
                    ["revived"] = Disguise.Revived,
                    ["health"] = Masked.enemyHP,
                    ["cover"] = CoverBlown ? "blown: someone saw you attack, they know what you are"
                        : AliveFoundOut().Any()
                            ? "blown: " + string.Join(", ", AliveFoundOut().Select(p => p.playerUsername)) + " figured out you're a Masked"
                            : "intact",
                    ["out_of_breath"] = exhausted,
                    ["seconds_with_group"] = Mathf.RoundToInt(SecondsWithGroup),
                },
                ["situation"] = "you are " + where + "; " + GameContext.Clock(hour) +
                                (StartOfRound.Instance.shipIsLeaving ? "; the ship is leaving right now!" : ""),
                ["round"] = GameContext.Round(),
                ["players"] = players,
                ["monsters"] = MonstersJson(),
                ["events"] = recent,
                ["can_attack"] = canAttack,
                ["attack_reason"] = attackReason,
                ["current"] = new JObject
                {
                    ["action"] = CurrentAction(),
                    ["target"] = Target != null ? Target.playerUsername : "",
                    ["for_seconds"] = Mathf.RoundToInt(Time.time - behaviourStarted),
                    ["heading_to"] = Current is Behaviour.BlendIn or Behaviour.Wander ? heading : "",
                },
                ["talk"] = new JObject
                {
                    ["allowed"] = talkAllowed,
                    ["why"] = talkWhy,
                    ["reply_to"] = talkAllowed && replyTo != null ? replyTo.playerUsername + ": " + replyText : "",
                },
                ["said_recently"] = new JArray(saidRecently),
                ["allowed"] = allowed,
                ["emotes"] = new JArray(BetterEmotesCompat.Available().Concat(TooManyEmotesCompat.Available(Copied))),
                ["log_prompt"] = Cfg.LogPrompts.Value,
                ["max_tokens"] = 120,
            };

            // Runs after ctx exists because it needs both the "you" object and the allowed list;
            // it fills view as well.
            AddItemContext((JObject)ctx["you"], ctx, allowed, out view);
            string doing = Doing();
            // doing, and the task's item reference when there is one, are added only when Doing
            // returns text.
            if (doing.Length > 0)
            {
                var current = (JObject)ctx["current"];
                current["doing"] = doing;
                string item = TaskItemRef(view);
                if (item.Length > 0) current["item"] = item;
            }
            return ctx;
        }

        /// <summary>
        /// Any behaviour not listed, Emote included, maps to "emote".
        /// </summary>
        internal static string ActionName(Behaviour b) => b switch
        {
            Behaviour.BlendIn => "blend_in",
            Behaviour.Follow => "follow",
            Behaviour.Stare => "stare",
            Behaviour.Wander => "wander",
            Behaviour.Lure => "lure",
            Behaviour.Attack => "attack",
            Behaviour.Flee => "flee",
            Behaviour.PickUp => "pick_up",
            Behaviour.Drop => "drop",
            Behaviour.Entrance => "go_through_door",
            Behaviour.GoToShip => "go_to_ship",
            _ => "emote",
        };

        /// <summary>
        /// Parses only the actions the backend may pick. Item, door and ship actions and unknown
        /// strings give null.
        /// </summary>
        private static Behaviour? ParseAction(string action) => action switch
        {
            "blend_in" => Behaviour.BlendIn,
            "follow" => Behaviour.Follow,
            "stare" => Behaviour.Stare,
            "wander" => Behaviour.Wander,
            "lure" => Behaviour.Lure,
            "attack" => Behaviour.Attack,
            "flee" => Behaviour.Flee,
            "emote" => Behaviour.Emote,
            _ => null,
        };

        /// <summary>
        /// Matches living players by name, ignoring case; an empty name or no match gives null.
        /// </summary>
        private PlayerControllerB FindPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return AlivePlayers().FirstOrDefault(p => string.Equals(p.playerUsername, name, StringComparison.OrdinalIgnoreCase));
        }

        // The nearest crew member on the same side; anyone in the audience if there is none.
        private PlayerControllerB Nearest()
        {
            var alive = AlivePlayers().ToList();
            var crew = alive.Where(p => IsAudience(p) && SameSide(p)).ToList();
            var pool = crew.Count > 0 ? crew : alive.Where(IsAudience).ToList();
            // Example: A at 10 m with one other mimic anchored to them costs 22, B at 18 m with
            // none costs 18, so B is picked. An empty pool gives null.
            return pool.OrderBy(p => Dist(p) + 12f * OthersWith(p)).FirstOrDefault();      // someone else's mimic on them costs what ~12 m of distance does
        }

        // Other living mimics that stick with this player.
        private int OthersWith(PlayerControllerB p) =>
            All.Count(b => b != this && b != null && b.Masked != null && !b.Masked.isEnemyDead && b.Anchor == p);

        // Keep the same one unless they are gone; re-choose every 10-20 s.
        private PlayerControllerB StickWith()
        {
            // The anchor is kept while alive, controlled, on the same side and inside its timer.
            // Otherwise Nearest picks a new one and a new 10 to 20 s timer starts, even if that
            // pick is null.
            if (Anchor != null && !Anchor.isPlayerDead && Anchor.isPlayerControlled && SameSide(Anchor)
                && Time.time < anchorUntil) return Anchor;
            Anchor = Nearest();
            anchorUntil = Time.time + UnityEngine.Random.Range(10f, 20f);
            return Anchor;
        }
    }
}
