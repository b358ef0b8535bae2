using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace PlayerMimics {
    /// <summary>
    /// The mimic's head + legs: what it wants to be doing and how it gets it done.
    /// Movement goes through the EnemyAI agent's pathing.
    /// </summary>
    internal sealed partial class MimicBrain : MonoBehaviour {

        // ---- gaze -------------------------------------------------------------

        /// <summary>Body-yaw the torso lerps toward, or null when standing still with
        /// nothing to look at.</summary>
        private float? WantedYaw() {
            NavMeshAgent agent = Masked.agent;
            Vector3 vel = agent != null ? agent.velocity : Vector3.zero;
            vel.y = 0;
            // A squared speed of 0.25 means 0.5 m/s of ground speed.
            bool moving = vel.sqrMagnitude > 0.25f;

            if (LookTarget() is Vector3 at) {
                Vector3 d = at - transform.position;
                d.y = 0;
                // Looks closer than 0.3m across the ground give no usable direction and are
                // ignored.
                if (d.sqrMagnitude > 0.09f) {
                    float yaw = Yaw(d);
                    // While walking, keep the body along the path unless the look is
                    // close to the walking direction or facing the look is wanted.
                    if (!moving || faceLookWhileMoving ||
                        Mathf.Abs(Mathf.DeltaAngle(yaw, Yaw(vel))) < 100f)
                        return yaw;
                }
            }
            if (!moving) return null;
            Vector3 desired = agent.desiredVelocity;
            desired.y = 0;
            // moving can only be true when agent was found, because vel stays zero otherwise.
            // desiredVelocity is used when it is above 0.5 m/s, and the actual velocity otherwise.
            return Yaw(desired.sqrMagnitude > 0.25f ? desired : vel);
        }

        /// <summary>
        /// Zero degrees is +z and 90 is +x, matching a Y rotation in Unity. (1, 0, 1) gives 45.
        /// </summary>
        private static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        private static float FlatDistance(Vector3 a, Vector3 b) {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>Snap a point onto the navmesh within the given radius; false when
        /// no navmesh position was found.</summary>
        private static bool TryNavPoint(Vector3 pos, float radius, out Vector3 result) {
            result = RoundManager.Instance.GetNavMeshPosition(pos, default(NavMeshHit), radius, -1);
            // Success is read from RoundManager's flag straight after the lookup, so the two lines
            // must stay together.
            return RoundManager.Instance.GotNavMeshPositionResult;
        }

        /// <summary>Estimated ground velocity per live player, smoothed — the mimic
        /// can't read other clients' input, so it watches their positions instead.</summary>
        private void TrackPlayerMotion(List<PlayerControllerB> alive) {
            float now = Time.time;
            foreach (PlayerControllerB p in alive) {
                Vector3 pos = p.transform.position;
                // The first sighting, or a sample under 10ms after the last, restarts the entry
                // with zero velocity and the current time.
                if (playerMotion.TryGetValue(p, out var prev) && now - prev.Time > 0.01f) {
                    Vector3 rate = (pos - prev.Pos) / (now - prev.Time);
                    rate.y = 0;
                    // Example: 10m covered in 0.2s is 50 m/s, over the 25 m/s limit, so that
                    // sample counts as zero.
                    if (rate.magnitude > 25f) rate = Vector3.zero; // a teleport isn't a speed
                    // Each sample carries half the weight: a smoothed 2 m/s and a new 4 m/s give 3
                    // m/s.
                    playerMotion[p] = (pos, Vector3.Lerp(prev.Velocity, rate, 0.5f), now);
                } else {
                    playerMotion[p] = (pos, Vector3.zero, now);
                }
            }
        }

        private Vector3 VelocityOf(PlayerControllerB p) {
            return playerMotion.TryGetValue(p, out var m) ? m.Velocity : Vector3.zero;
        }

        /// <summary>Where to look: at a player (tracked on their head), at a host-aimed
        /// point, or nowhere.</summary>
        private Vector3? LookTarget() {
            if (lookPlayer != null && Time.time < lookPlayerUntil && !lookPlayer.isPlayerDead)
                return lookPlayer.gameplayCamera.transform.position;
            if (lookPoint.HasValue && Time.time < lookPointUntil)
                return lookPoint.Value;
            return null;
        }

        /// <summary>Aim at a player's head on every client; the RPC only goes out when the
        /// stared-at player changes.</summary>
        internal void LookAtPlayer(PlayerControllerB p, float seconds) {
            lookPlayer = p;
            lookPlayerUntil = Time.time + seconds;
            // Clearing the point look lets the player look take over at once.
            lookPoint = null;
            int id = (int)p.playerClientId;
            // The local expiry is refreshed on every call, but a repeat stare at the same player
            // sends no RPC.
            if (staringAt != id) {
                staringAt = id;
                Masked.LookAtPlayerServerRpc(id);
            }
        }

        /// <summary>Look at a position for a few seconds, on every client.</summary>
        private void LookAtPoint(Vector3 point, float seconds) {
            // Releases any stare on other clients first; otherwise their head would stay on the
            // player.
            StopStaring();
            lookPlayer = null;
            lookPoint = point;
            lookPointUntil = Time.time + seconds;
            Masked.LookAtPositionServerRpc(point, seconds);
        }

        private void ClearLook() {
            lookPlayer = null;
            lookPoint = null;
            StopStaring();
        }

        /// <summary>Release the stare at a player, if the mimic holds one.</summary>
        private void StopStaring() {
            // -1 means no stare is held.
            if (staringAt == -1) return;
            staringAt = -1;
            Masked.StopLookingAtTransformServerRpc();
        }

        /// <summary>Quick eye-dart at a player after a short delay — never while already
        /// aimed at that player.</summary>
        internal void GlanceAt(PlayerControllerB p) {
            // A pending glance is replaced by the latest call, and its delay restarts.
            if (p == lookPlayer) return;
            glancePlayer = p;
            glancePlayerAt = Time.time + Random.Range(0.15f, 0.5f);
        }

        /// <summary>A loud noise nearby: glance toward it, unless a crewmate is standing
        /// right at it. A cooldown keeps repeated noises from turning the head every time.</summary>
        internal void OnNoise(Vector3 position, float loudness, int noiseId) {
            // Noises with id 7 are ignored, as is every noise while attacking or fleeing.
            if (noiseId == 7 || Current is Behaviour.Attack or Behaviour.Flee) return;
            float dist = Vector3.Distance(position, transform.position);
            // The distance check runs first, so the division never sees zero. Example: loudness 1
            // at 8m gives 0.125 and passes, while at 9m it gives 0.111 and is ignored.
            if (dist < 1.5f || loudness / dist < 0.12f || Time.time - lastNoiseGlance < 4f) return;
            if (AlivePlayers().Any(p => Vector3.Distance(p.transform.position, position) < 3f)) return; // the crewmate is AT the noise
            // The cooldown is stamped only when a glance actually gets queued.
            lastNoiseGlance = Time.time;
            glancePoint = position;
            glancePointAt = Time.time + Random.Range(0.2f, 0.6f);
        }

        /// <summary>What the head does each frame: expire old looks, carry out pending
        /// glances at players or points, and otherwise fall back on habits and idle looks.</summary>
        private void Gaze() {
            // Expiry here also releases the stare on other clients, whereas LookTarget only skips
            // stale looks.
            if (lookPlayer != null && (Time.time >= lookPlayerUntil || lookPlayer.isPlayerDead))
                ClearLook();
            if (lookPoint.HasValue && Time.time >= lookPointUntil)
                lookPoint = null;
            bool committed = Current == Behaviour.Flee ||
                             (Current == Behaviour.Attack && lunging);

            if (glancePlayer != null && Time.time >= glancePlayerAt) {
                PlayerControllerB p = glancePlayer;
                glancePlayer = null;
                // The checks run again when the glance fires, since the player may have died or
                // moved away during the delay.
                if (!committed && !p.isPlayerDead && SameSide(p) && Dist(p) < 25f)
                    LookAtPlayer(p, Random.Range(1.2f, 2.5f));
            }
            if (glancePoint.HasValue && Time.time >= glancePointAt) {
                Vector3 at = glancePoint.Value;
                glancePoint = null;
                if (!committed) LookAtPoint(at, Random.Range(0.8f, 1.6f));
            }
            // No habits while fleeing, attacking, staring or emoting.
            bool doingSomething = committed || Current == Behaviour.Stare || Current == Behaviour.Emote;
            if (doingSomething) {
                StopHabit();
                return;
            }
            // Order matters: an unfinished habit outranks a held look, and both outrank picking a
            // new idle look.
            if (HabitGaze()) return;                 // finishing an interrupted habit
            if (LookTarget() != null) return;        // attention held
            if (Time.time < nextIdleLook) return;
            if (!StartHabit()) IdleLook();
        }

        /// <summary>Idle head movement: glances at nearby crew, looks around the level,
        /// or at something of interest close by.</summary>
        private void IdleLook() {
            bool moving = Disguise.Moving;
            nextIdleLook = Time.time + (moving ? Random.Range(3f, 8f) : Random.Range(1.5f, 4.5f));
            List<PlayerControllerB> watchers = AlivePlayers()
                .Where(p => IsAudience(p) && SameSide(p) && Dist(p) < (moving ? 12f : 18f))
                .OrderBy(Dist).ToList();
            float r = Random.value;
            if (moving) {
                if (r < 0.35f && watchers.Count > 0)
                    LookAtPlayer(watchers[Random.Range(0, Mathf.Min(2, watchers.Count))], Random.Range(0.6f, 1.4f));
                else if (r < 0.6f) {
                    // When there are no watchers, rolls under 0.35 also end up here. Rolls of 0.6
                    // and above leave the head alone.
                    Vector3 dir = Quaternion.Euler(0, Random.Range(-70f, 70f), 0) * transform.forward * 8f;
                    LookAtPoint(transform.position + dir + Vector3.up * Random.Range(0.6f, 2.2f),
                        Random.Range(0.6f, 1.2f));
                }
                return;
            }
            // Standing still: 45% a watcher (among the nearest three), 25% a random point, 15% a
            // nearby point of interest, otherwise the ground ahead.
            if (r < 0.45f && watchers.Count > 0) {
                // The classic: glancing back and forth at the crew waiting on a decision.
                LookAtPlayer(watchers[Random.Range(0, Mathf.Min(3, watchers.Count))], Random.Range(1.5f, 4f));
            } else if (r < 0.7f) {
                Vector3 dir = Quaternion.Euler(0, Random.Range(-120f, 120f), 0) * transform.forward *
                              Random.Range(4f, 12f);
                LookAtPoint(Head + dir + Vector3.up * Random.Range(-1.2f, 0.5f), Random.Range(1f, 3f));
            } else if (r < 0.85f && NearbyPoi(10f, out Vector3 poi)) {
                LookAtPoint(poi + Vector3.up * 0.3f, Random.Range(1f, 2.5f));
            } else {
                LookAtPoint(transform.position + transform.forward * Random.Range(2f, 4f), Random.Range(1f, 2f));
            }
        }

        /// <summary>Per-frame movement preferences, reset on every behaviour switch so each
        /// behaviour states only what differs from "walk normally".</summary>
        private void Run() {
            // These are reset every frame, so a behaviour that doesn't set them gets normal
            // walking.
            wantSprint = false;
            wantCrouch = false;
            speedCap = float.MaxValue;
            faceLookWhileMoving = false;
            if (Target != null && (Target.isPlayerDead || !Target.isPlayerControlled)) {
                Target = null;
                if (Current is Behaviour.Follow or Behaviour.Stare or Behaviour.Lure or Behaviour.Attack) SetBehaviour(Behaviour.BlendIn);
            }
            // The Fleeing flag forces the Flee state back in, for only the time that is left.
            if (Fleeing && Current != Behaviour.Flee)
                SetBehaviour(Behaviour.Flee, fleeFrom, fleeUntil - Time.time);
            switch (Current) {
                case Behaviour.BlendIn: BlendIn(); break;
                case Behaviour.Follow:  Follow(Target); break;
                case Behaviour.Stare:   Stop(); break;
                case Behaviour.Wander:  Wander(); break;
                case Behaviour.Lure:    Lure(); break;
                case Behaviour.Attack:  Attack(); break;
                case Behaviour.Flee:    Flee(); break;
                case Behaviour.Emote:   Stop(); break;
                case Behaviour.PickUp:  PickUpStep(); break;
                case Behaviour.Drop:    DropStep(); break;
                case Behaviour.Entrance: EntranceStep(); break;
                case Behaviour.GoToShip: GoToShipStep(); break;
            }
        }

        /// <summary>Stop where it stands.</summary>
        private void Stop() {
            Masked.SetDestinationToPosition(transform.position);
        }

        /// <summary>Walk to a point with <see cref="EnemyAI.SetDestinationToPosition(Vector3, bool)"/>.
        /// When the destination is on the other side of the building (inside vs outside),
        /// head through the door toward it instead.</summary>
        private void GoTo(Vector3 point, bool inside) {
            // inside equal to isOutside means the destination is on the other side of the
            // building.
            if (inside == Masked.isOutside) WalkThroughDoorToward(point);
            else Masked.SetDestinationToPosition(point);
        }

        // ---- blend-in ---------------------------------------------------------

        /// <summary>Stay close to one player; while they stand around, rest at spots near
        /// them — at or beside a point of interest when there's one.</summary>
        private const float PoiRange = 10f;     // how far around the anchor a point of interest may be
        private const float PoiMinDist = 2f;    // a point of interest closer to the mimic than this is skipped

        private void BlendIn() {
            PlayerControllerB pick = StickWith();
            if (pick == null) { Wander(); return; }
            float dist = Dist(pick);
            // Other side, far off, or on the move: just follow them.
            if (!SameSide(pick) || dist > 12f || VelocityOf(pick).magnitude > 1.5f) {
                // Clearing heading makes a later Wander pick a fresh point.
                heading = "";
                Follow(pick);
                return;
            }
            wantCrouch = pick.isCrouching && dist < 10f;
            bool atSpot = FlatDistance(transform.position, wanderPoint) < 1.5f;
            // lingerUntil of 0 means the mimic hasn't settled at this spot yet. A new spot is
            // picked when the pick timer runs out or the linger ends.
            if (Time.time >= nextWanderPick || (atSpot && lingerUntil > 0f && Time.time >= lingerUntil)) {
                PickSpotNear(pick);
                // Marked as not there, so the mimic starts walking to the new spot this same
                // frame.
                atSpot = false;
            } else if (atSpot && lingerUntil == 0f) {
                lingerUntil = Time.time + Random.Range(3f, 8f);   // settled: eyes on the thing
                if (spotOfInterest.HasValue)
                    LookAtPoint(spotOfInterest.Value + Vector3.up * 0.2f, Random.Range(1.5f, 3f));
            }
            if (atSpot) Stop();
            else GoTo(wanderPoint, pick.isInsideFactory);
        }

        /// <summary>Pick the next rest spot around the anchor: 60% a nearby point of
        /// interest (the ship, an entrance, scrap lying about) a step off, otherwise a plain
        /// point 2.5–6m out in a random direction.</summary>
        private void PickSpotNear(PlayerControllerB anchor) {
            nextWanderPick = Time.time + Random.Range(10f, 20f);
            lingerUntil = 0f;
            Vector3 anchorPos = anchor.transform.position;
            bool inside = anchor.isInsideFactory;
            var near = Pois().Where(p => p.Inside == inside &&
                Vector3.Distance(p.Pos, anchorPos) < PoiRange &&
                Vector3.Distance(p.Pos, transform.position) > PoiMinDist).ToList();
            if (near.Count > 0 && Random.value < 0.6f) {
                Poi p = near[Random.Range(0, near.Count)];
                // A ring 1.2m around the point, snapped within 2.5m so it lands beside the object
                // rather than on it.
                Vector3 spot = p.Pos + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * 1.2f;
                if (TryNavPoint(spot, 2.5f, out Vector3 ok)) {
                    wanderPoint = ok;
                    spotOfInterest = p.Pos;
                    heading = p.Name;
                    return;
                }
            }
            spotOfInterest = null;
            heading = "";
            Vector3 a = anchorPos + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward *
                        Random.Range(2.5f, 6f);
            // When no navmesh point is found, the mimic stays where it is.
            wanderPoint = TryNavPoint(a, 3f, out Vector3 np) ? np : transform.position;
        }

        /// <summary>Roll a fresh follow angle and distance every 12–30s; the distance follows
        /// the copied player's recorded spacing when there is one.</summary>
        private void RollFollowSlot() {
            slotAngle = Random.Range(25f, 65f);
            // Example: a recorded spacing of 3 gives 2.55–3.45m. The result is always kept within
            // 1.8–6m.
            slotDistance = HabitRecorder.Spacing(Copied, out float spacing)
                ? Mathf.Clamp(spacing * Random.Range(0.85f, 1.15f), 1.8f, 6f)
                : Random.Range(2.2f, 4f);
            nextSlotRoll = Time.time + Random.Range(12f, 30f);
        }

        /// <summary>Walk to where a follower would stand relative to the leader and settle
        /// there. While the leader moves, the slot sits behind them at the rolled angle and
        /// distance, with speed capped near the leader's pace; while the leader stands
        /// still, the follower holds its place unless it is too close or too far.</summary>
        private void Follow(PlayerControllerB who) {
            if (who == null) { Wander(); return; }
            Anchor = who;
            // The anchor stays valid for 5s after the last follow frame.
            anchorUntil = Time.time + 5f;
            float dist = Dist(who);
            if (!SameSide(who)) {
                // Other side of the level from the leader: head through the entrance,
                // sprinting when far behind.
                wantSprint = dist > 25f;
                followMoving = true;
                GoTo(who.transform.position, who.isInsideFactory);
                return;
            }
            if (Time.time >= nextSlotRoll) RollFollowSlot();
            wantCrouch = who.isCrouching && dist < 10f;
            Vector3 cp = who.transform.position;
            // Ground velocity estimated from the leader's position changes.
            Vector3 lv = VelocityOf(who);
            float spd = lv.magnitude;
            Vector3 slot;
            bool moveIt;
            if (spd > 1f) {
                // spd is above 1 here, so the division is well defined.
                Vector3 lf = lv / spd;
                Vector3 toFollower = transform.position - cp;
                toFollower.y = 0;
                // Which side of the leader the follower is on.
                float hand = Vector3.Cross(lf, toFollower).y >= 0 ? 1f : -1f;
                // Follower ahead of the leader → swing wide; otherwise the rolled
                // sidelong slot behind them.
                float off = Vector3.Dot(lf, toFollower) > 0f ? 100f : slotAngle;
                // Rotates the leader's backward direction by the slot angle toward the follower's
                // own side. With slotAngle 45 and slotDistance 3, the slot is 3m out, 45° off the
                // line straight behind the leader.
                slot = cp + Quaternion.Euler(0, -off * hand, 0) * -lf * slotDistance;
                float d2s = FlatDistance(transform.position, slot);
                moveIt = followMoving || d2s > 1.5f;
                // Leader's pace plus a little extra for the gap, capped at walking speed;
                // sprint when the leader sprints with a gap or when far behind.
                float walk = Cfg.WalkSpeed.Value / (wantCrouch ? 1.5f : 1f);
                // Example: leader at 3 m/s with the slot 4m away gives 3 + 3 × 0.8 = 5.4, then
                // clamped to between 1.5 and the walk speed.
                speedCap = Mathf.Clamp(spd + Mathf.Max(0f, d2s - 1f) * 0.8f, 1.5f, walk);
                wantSprint = (who.isSprinting && d2s > 3f) || d2s > 12f;
                if (wantSprint) speedCap = float.MaxValue;
            } else {
                // Leader's still: hold the current spot unless too close or too far.
                Vector3 offset = transform.position - cp;
                offset.y = 0;
                float d = offset.magnitude;
                // Between 1.2 and 6m from a still leader, the follower holds its place.
                if (d > 6f || d < 1.2f) {
                    // Same direction from the leader, at the slot distance.
                    Vector3 dir = d > 0.1f ? offset / d : -who.transform.forward;
                    slot = cp + dir * slotDistance;
                    moveIt = true;
                } else {
                    slot = followDest;
                    moveIt = followMoving && FlatDistance(transform.position, followDest) > 0.8f;
                }
                wantSprint = d > 20f;
            }
            // React delay: starting to move from rest waits 0.25–0.8s; already moving
            // goes on without delay.
            if (moveIt && !followMoving) {
                if (followReactAt < 0f)
                    followReactAt = Time.time + Random.Range(0.25f, 0.8f);
                if (Time.time < followReactAt) { Stop(); return; }
            }
            // Cleared once the gate is passed, or when no start from rest is needed, so the next
            // start from rest rolls a fresh delay.
            followReactAt = -1f;
            followMoving = moveIt;
            if (!followMoving) { Stop(); return; }
            // With no navmesh near the slot, the mimic heads for the leader's own position.
            if (!TryNavPoint(slot, 2.5f, out Vector3 ok)) ok = cp;
            // Repath when the goal moved by more than a metre, or every 2s as a refresh.
            if (FlatDistance(ok, followDest) > 1f || Time.time - lastFollowPath > 2f) {
                followDest = ok;
                lastFollowPath = Time.time;
                Masked.SetDestinationToPosition(ok);
            }
            // Only while the leader stands still does reaching the goal end the move. A moving
            // leader keeps followMoving set.
            if (spd <= 1f && FlatDistance(transform.position, followDest) < 0.6f)
                followMoving = false;
        }

        /// <summary>Points of interest a copy mills about at: the ship, the entrances, scrap
        /// lying in the open, the apparatus when it's docked. Cached a few seconds —
        /// FindObjectsOfType is a scene-wide search.</summary>
        private static List<Poi> Pois() {
            // The cache is static and shared by every mimic. The same list is cleared and refilled
            // on refresh, so callers copy it before filtering.
            if (Time.time - poisFound < 5f) return pois;
            poisFound = Time.time;
            pois.Clear();
            StartOfRound som = StartOfRound.Instance;
            if (som != null && som.elevatorTransform != null)
                pois.Add(new Poi { Pos = som.elevatorTransform.position, Inside = false, Name = "the ship" });
            // Entrances, main and fire exits alike.
            foreach (EntranceTeleport ent in Object.FindObjectsOfType<EntranceTeleport>()) {
                // entranceId 0 is the main entrance; every other id is named a fire exit.
                string where = ent.entranceId == 0 ? "the main entrance" : "a fire exit";
                pois.Add(new Poi { Pos = ent.entrancePoint != null ? ent.entrancePoint.position : ent.transform.position,
                    Inside = !ent.isEntranceToBuilding, Name = where });
            }
            // Loose scrap, plus the apparatus while it's still docked.
            foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>()) {
                // Held items, items in the ship and items without properties are never points of
                // interest.
                if (g.isHeld || g.isInShipRoom || g.isInElevator || g.itemProperties == null) continue;
                if (g is LungProp lung) {
                    // Only a docked apparatus counts, and it is always inside.
                    if (lung.isLungDocked)
                        pois.Add(new Poi { Pos = g.transform.position, Inside = true, Name = "the apparatus" });
                    continue;
                }
                if (!g.itemProperties.isScrap) continue;
                pois.Add(new Poi { Pos = g.transform.position, Inside = g.isInFactory,
                    Name = "some scrap (" + g.itemProperties.itemName + ")" });
            }
            return pois;
        }

        /// <summary>A random point of interest within range and on this side of the level.</summary>
        private bool NearbyPoi(float range, out Vector3 pos) {
            bool inside = !Masked.isOutside;
            var near = Pois().Where(p => p.Inside == inside &&
                Vector3.Distance(p.Pos, transform.position) is > 1.5f and < 10f &&
                Vector3.Distance(p.Pos, transform.position) < range).ToList();
            pos = near.Count > 0 ? near[Random.Range(0, near.Count)].Pos : Vector3.zero;
            return near.Count > 0;
        }

        private bool PickPoi(out Poi pick) {
            pick = default;
            bool inside = !Masked.isOutside;
            var crew = AlivePlayers().Where(p => IsAudience(p) && SameSide(p)).ToList();
            var nearby = Pois().Where(p => p.Inside == inside &&
                        Vector3.Distance(p.Pos, transform.position) is > 4f and < 60f && // not on top of it, not across the map
                        Vector3.Distance(p.Pos, wanderPoint) > 3f && // not the spot it just wandered to
                        (crew.Count == 0 || crew.Any(c => Vector3.Distance(c.transform.position, p.Pos) < 25f)))
                .OrderBy(p => Vector3.Distance(p.Pos, transform.position) * Random.Range(0.6f, 1.4f)) // random, nearest-ish
                .Take(4).ToList();
            // Only the four best-ranked points are candidates.
            if (nearby.Count == 0) return false;
            pick = nearby[Random.Range(0, nearby.Count)];
            return true;
        }

        /// <summary>Linger at a spot a few seconds, then move on to the next; a new spot is
        /// also picked every 20–35s. Spots are mostly points of interest on the mimic's
        /// side of the level, with the nearest player as the fallback.</summary>
        private void Wander() {
            // An empty heading forces a pick, so coming from BlendIn, which clears it, starts on a
            // fresh point.
            if (heading.Length == 0 || Time.time >= nextWanderPick) PickWanderPoint();
            // The linger starts once, on arrival on the right side of the building.
            if (FlatDistance(transform.position, wanderPoint) < 2.5f && wanderInside == !Masked.isOutside && lingerUntil == 0f) {
                lingerUntil = Time.time + Random.Range(2.5f, 6f);
                // take in the spot while lingering
                LookAtPoint(wanderPoint + Vector3.up * 0.5f, 1.5f);
            }
            bool arrived = FlatDistance(transform.position, wanderPoint) < 2.5f && wanderInside == !Masked.isOutside;
            if (arrived && Time.time < lingerUntil) { Stop(); return; }
            // Once the linger is over, the next point is picked and walked to in the same frame.
            if (arrived) PickWanderPoint();
            GoTo(wanderPoint, wanderInside);
        }

        /// <summary>Next spot: a point of interest nearby, otherwise wherever the nearest
        /// player is standing, otherwise the ship.</summary>
        private void PickWanderPoint() {
            nextWanderPick = Time.time + Random.Range(20f, 35f);
            lingerUntil = 0f;
            if (PickPoi(out Poi poi)) {
                // A point ON the mesh: a raw point next to the loot can sit on a desk or
                // shelf the mimic can't reach.
                wanderPoint = RoundManager.Instance.GetNavMeshPosition(poi.Pos, default, 4f);
                wanderInside = poi.Inside;
                heading = poi.Name;
            } else if (Nearest() is PlayerControllerB who && who != null) {
                heading = "back to " + who.playerUsername;
                wanderPoint = RoundManager.Instance.GetNavMeshPosition(who.transform.position, default, 4f);
                wanderInside = who.isInsideFactory;
                // Chasing a player is re-aimed after 4s, since they keep moving.
                nextWanderPick = Time.time + 4f;
            } else {
                // Final fallback when there is no point of interest and no player.
                wanderPoint = StartOfRound.Instance.elevatorTransform.position;
                wanderInside = false;
                heading = "the ship";
            }
        }

        /// <summary>Where to bait the target: an AI node 8–22m from them with everyone else
        /// more than 14m away. The current position when no node qualifies.</summary>
        private Vector3 PickLurePoint(PlayerControllerB target) {
            GameObject[] nodes = Masked.allAINodes;
            // Without AI nodes, the bait point is the mimic's own position.
            if (nodes == null || nodes.Length == 0) return transform.position;
            var others = AlivePlayers().Where(p => p != target).ToList();
            var stock = nodes.Where(n => n != null).Select(n => n.transform.position)
                .Where(pos => { float d = Vector3.Distance(pos, target.transform.position);
                                return d > 8f && d < 22f; })
                .Where(pos => others.All(o => Vector3.Distance(o.transform.position, pos) > 14f)).ToList();
            return stock.Count > 0 ? stock[Random.Range(0, stock.Count)] : transform.position;
        }

        /// <summary>Stand at the bait until the target comes close, then attack — only if
        /// the rest of the crew's well away. Falls back to mingling if the target's gone.</summary>
        private void Lure() {
            if (Target == null) { BlendIn(); return; }
            if (FlatDistance(transform.position, lurePoint) > 1.5f) {
                Masked.SetDestinationToPosition(lurePoint);   // route there first
                return;
            }
            Stop();
            if (lookPlayer != Target) LookAtPlayer(Target, 4f);
            // Everyone except the target and Copied must be more than 18m from the mimic before it
            // attacks.
            if (Dist(Target) < 4f && CanAttack(out _) &&
                AlivePlayers().All(o => o == Target || o == Copied || Vector3.Distance(o.transform.position, transform.position) > 18f))
                SetBehaviour(Behaviour.Attack, Target);
        }

        /// <summary>Run away from a player for the given number of seconds.</summary>
        private void FleeFrom(PlayerControllerB by, float seconds) {
            fleeFrom = by;
            // A player flee clears any monster being fled from.
            fleeMonster = null;
            fleeStyle = FleeStyle.Run;
            fleeOrigin = by.transform.position;
            fleeUntil = Time.time + seconds;
            SetBehaviour(Behaviour.Flee, by, seconds);
        }
    }
}
