/*
 * Lets a disguised Masked enemy notice other monsters, run or back away from them, and handle
 * being locked outside the ship. It also holds the shared scan caches and per-mimic state.
 * PerceiveThreats scans spawned enemies at most every 0.4 s and rates each with Judge. It picks
 * the strongest reaction in range and, after a short random delay, hands it to StartFlee, which
 * sets the flee fields and the Flee behaviour. Flee then runs each tick while fleeing, sets gait
 * from the flee style and now and then asks PickFleePoint for a new AI-node destination. What
 * happens is passed on through AddEvent and MustTalk, and MonstersJson lists the nearby monsters
 * the mimic can perceive.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace PlayerMimics;

internal sealed partial class MimicBrain : MonoBehaviour
{
    internal static readonly List<MimicBrain> All = new();

    private static readonly string[] suspiciousWords =
    {
        "mimic", "masked", "fake", "impostor", "imposter", "monster", "not real",
        "are you real", "prove", "is that you", "not you", "who are you", "that's not", "thats not", "sus",
        // players may try to confirm that it is real
        "you're real", "youre real", "you are real", "totally real", "very real", "don't have to tell me", "dont have to tell me", "suspicious",
        // in German
        "bist du echt", "du bist echt"
    };

    private static readonly string[] warningWords =
    {
        "stay away", "get away", "go away", "back off", "don't come", "dont come", "leave me alone", "it's following", "its following",
        // being followed, and who goes first
        "following me", "chasing me", "other way", "go first", "you first", "walk in front", "in front of me", "go ahead",
        // in German
        "bleib weg", "geh weg", "hau ab", "lauf weg", "renn weg", "verfolgt mich", "komm nicht", "lass mich", "andere richtung", "geh vor", "du zuerst"
    };

    /// <summary>
    /// Static, so every mimic shares these hazard, item, door and point-of-interest lists; their
    /// timestamps start at -100, well before game time zero.
    /// </summary>
    private static readonly List<Landmine> mines = new();
    private static readonly List<SandSpiderWebTrap> webs = new();
    private static float hazardsFoundAt = -100f;
    private static readonly List<GrabbableObject> items = new();
    private static float itemsFound = -100f;
    private static readonly List<EntranceTeleport> doors = new();
    private static float doorsFound = -100f;
    private static readonly List<Poi> pois = new();
    private static float poisFound = -100f;

    private float aloneSince = -1f;
    private string signText = "";

    private enum FleeStyle { Run, BackAway, Sneak }

    /// <summary>
    /// Name is an empty string for monsters that must never be mentioned; MonstersJson skips those.
    /// Range is left at 0 for Ignore, which PerceiveThreats discards before reading it.
    /// </summary>
    private readonly struct Danger
    {
        public readonly string Name;
        public readonly Reaction Reaction;
        public readonly float Range;
        public Danger(string name, Reaction reaction, float range = 0)
        {
            Name = name; Reaction = reaction; Range = range;
        }
    }

    private struct Poi
    {
        public Vector3 Pos;
        public bool Inside;
        public string Name;
    }

    /// <summary>
    /// Declaration order is also priority: PerceiveThreats compares values directly, so Flee beats
    /// Sneak, which beats BackAway, which beats Ignore.
    /// </summary>
    private enum Reaction { Ignore, BackAway, Sneak, Flee }

    /// <summary>
    /// Runs every tick while fleeing. The threat position comes from the fleeing monster first,
    /// then from fleeFrom or Target, then from the stored fleeOrigin.
    /// </summary>
    private void Flee()
    {
        // A killed monster is dropped, so the threat falls back to a player or to the origin
        // point.
        if (fleeMonster != null && fleeMonster.isEnemyDead) fleeMonster = null;
        // When Fleeing is false the flee state is reset to a plain run. A current Target takes the
        // place of any monster. Without a target, a remembered monster is kept only within 40 m;
        // otherwise the nearest non-ignored monster within 30 m is used.
        if (!Fleeing)
        {
            fleeStyle = FleeStyle.Run; fleeFrom = null;
            if (Target != null) fleeMonster = null;
            else if (fleeMonster == null || Vector3.Distance(fleeMonster.transform.position, transform.position) > 40f)
                fleeMonster = NearestMonster();
        }
        PlayerControllerB danger = fleeFrom ?? Target;
        Vector3 threat = fleeMonster != null ? fleeMonster.transform.position
            : danger != null ? danger.transform.position : fleeOrigin;
        switch (fleeStyle)
        {
            case FleeStyle.Run:
                wantSprint = true;
                break;
            case FleeStyle.BackAway:
                faceLookWhileMoving = true;
                // Backing away caps speed at 60% of the configured walk speed, and the mimic faces
                // its path through faceLookWhileMoving.
                speedCap = Cfg.WalkSpeed.Value * 0.6f;
                // faces the monster, unless the mimic already looks at another point
                if (fleeMonster != null && lookPoint == null) LookAtPoint(MonsterPoint(fleeMonster), 1.5f);
                break;
            case FleeStyle.Sneak:
                wantCrouch = true;
                break;
        }
        // A new point is picked when the timer runs out or when the mimic is within 2 m of the old
        // one, measured on the flat. Running repicks every 2.5 s within 35 m; the other styles
        // repick every 4 s within 15 m.
        if (Time.time >= nextFleePick || FlatDistance(transform.position, fleePoint) < 2f)
        {
            nextFleePick = Time.time + (fleeStyle == FleeStyle.Run ? 2.5f : 4f);
            fleePoint = PickFleePoint(threat, fleeStyle == FleeStyle.Run ? 35f : 15f);
        }
        Masked.SetDestinationToPosition(fleePoint);
    }

    /// <summary>
    /// Scores every AI node and returns the best. It falls back to the game's farthest-node search,
    /// then to a spot 8 m straight away from the danger.
    /// </summary>
    private Vector3 PickFleePoint(Vector3 danger, float maxDistance)
    {
        Vector3 from = transform.position;
        Vector3 away = from - danger;
        away.y = 0f;
        // If the mimic stands on the danger point, the away direction is undefined, so it backs
        // off opposite its facing.
        away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
        float dangerDistance = Vector3.Distance(from, danger);
        var crew = Crew(40f).Select(p => p.transform.position).ToList();
        Vector3 best = from;
        float bestScore = float.MinValue;
        GameObject[] nodes = Masked.allAINodes;
        if (nodes != null)
        {
            foreach (var node in nodes)
            {
                if (node == null) continue;
                Vector3 point = node.transform.position;
                float distance = Vector3.Distance(point, from);
                if (distance < 5f || distance > maxDistance) continue;
                float fromDanger = Vector3.Distance(point, danger);
                // A node must end at least 3 m farther from the danger than the mimic is now.
                // Otherwise running there would not gain distance.
                if (fromDanger < dangerDistance + 3f) continue;
                Vector3 direction = point - from;
                direction.y = 0f;
                float alignment = Vector3.Dot(direction.normalized, away);
                // A dot product of 0.2 or more keeps only nodes within roughly 78 degrees of
                // straight away on the flat. A node straight overhead has a zero flat direction
                // and scores 0, so it is dropped.
                if (alignment < 0.2f) continue;
                // far from the threat, away from it, not too far off, and close to the crew
                float score = fromDanger + alignment * 10f - distance * 0.3f + Random.Range(-3f, 3f);
                if (crew.Count > 0) score -= crew.Min(c => Vector3.Distance(c, point)) * 0.2f;
                if (score > bestScore) { bestScore = score; best = point; }
            }
        }
        // bestScore stays at float.MinValue only when no node passed the filters.
        if (bestScore > float.MinValue) return best;
        Transform farthest = Masked.ChooseFarthestNodeFromPosition(danger, false, 0, false, 50, -1);
        return farthest != null ? farthest.position : from + away * 8f;
    }

    internal bool HasCrewWithin(float range) => Crew(range).Any();

    /// <summary>
    /// Always records the near miss, but speaks about it only when a crew member is within 30 m.
    /// </summary>
    internal void OnMonsterClose(EnemyAI e)
    {
        string what = Judge(e).Name;
        AddEvent($"The {what} almost got you!", null, 0f, true);
        if (Crew(30f).Any()) MustTalk("react to the " + what + " almost getting you", 6f);
    }
    private readonly HashSet<PlayerControllerB> attackWitnesses = new();
    private readonly Dictionary<int, float> suspicion = new();
    private readonly HashSet<int> knowsTruth = new();

    private readonly List<(float Time, string Text)> events = new();
    private readonly Dictionary<string, float> eventCooldowns = new();
    private readonly List<string> saidRecently = new();
    private string replyText = "";
    private float replyAt = -100f;
    private string mustTalkWhy = "";

    private float lastHeardAt = -100f;
    private float lastDecisionAt = -100f;
    private string earlyStream = "";
    private string earlyText = "";
    private float lastLine = -100f;
    internal string LastReason = "";
    private string lastSay = "";
    private readonly HashSet<int> foundOut = new();
    private readonly Dictionary<int, float> accusedAt = new();

    private readonly Dictionary<int, float> runningSince = new();
    private readonly Dictionary<int, float> lastLookedAt = new();
    private int habitAppliedFrame = -1;
    private float habitMismatchSince = -1f;
    private float lastHabitJump = -10f;

    private readonly HashSet<UnityEngine.Object> noticedHazards = new();
    private readonly Dictionary<UnityEngine.Object, int> hazardLooks = new();
    private readonly NavMeshPath hazardPath = new();
    private readonly HashSet<SandSpiderWebTrap> trippedWebs = new();
    private float taskReach = 1.4f;
    private float lastTaskPath = -100f;
    private float shipRoomSince = -1f;
    private float doorArriveAt = -1f, lastDoorUse = -100f;
    private float routePauseAt = -1f;
    private float lastPassingGrab = -100f;
    private readonly HashSet<GrabbableObject> passedOver = new();
    private readonly Dictionary<EntranceTeleport, Vector3> doorSpots = new();

    private float stamina = 1f;
    private float sprintMultiplier = 1f;
    private float speedCap = float.MaxValue;
    private int staringAt = -1;
    private float lastNoiseGlance = -100f;
    private string heading = "";
    private float slotAngle = 40f, slotDistance = 3f;
    private float followReactAt = -1f, lastFollowPath = -100f;
    private readonly Dictionary<PlayerControllerB, (Vector3 Pos, Vector3 Velocity, float Time)> playerMotion = new();
    private float shutOutSince = -1f;
    private readonly HashSet<EnemyAI> monstersSeen = new();
    private readonly Dictionary<EnemyAI, float> reactAt = new();

    /// <summary>
    /// Looks the door up once and keeps it in a static field. A destroyed door compares equal to
    /// null under Unity's overloaded operator, so it triggers a fresh lookup.
    /// </summary>
    private static HangarShipDoor ShipDoor() =>
        shipDoor != null ? shipDoor : shipDoor = FindObjectOfType<HangarShipDoor>();

    /// <summary>
    /// Each call either clears shutOutSince or keeps the mimic in GoToShip at the outside door
    /// point. It clears it outside the landed state or with the hangar doors open, and also when
    /// the mimic is inside the facility or already in the ship room. Cover blown, fleeing,
    /// attacking, not wanting in, or being more than 25 m from the door also clear it.
    /// </summary>
    private void NoticeShutOut()
    {
        var round = StartOfRound.Instance; var door = ShipDoor(); var ext = door != null ? door.outsideDoorPoint : null;
        if (round == null || ext == null || round.inShipPhase || !round.hangarDoorsClosed || !Masked.isOutside
            || InShipRoom() || CoverBlown || Fleeing || Current == Behaviour.Attack || !WantsInShip(round)
            || Vector3.Distance(transform.position, ext.position) > 25f)
        { shutOutSince = -1f; return; }
        // The timer is set only on the first qualifying call, so it measures how long the mimic
        // has been shut out.
        if (shutOutSince < 0) shutOutSince = Time.time;
        shutOutDoor = ext.position;
        if (Current != Behaviour.GoToShip) BeginTask(Behaviour.GoToShip, null, 150f);
        // Only visible crew inside the ship are named, at most three. For example, two names give
        // "A and B", and none gives "nobody you can see".
        var crew = AlivePlayers().Where(p => p.isInHangarShipRoom && IsAudience(p)).Select(p => p.playerUsername).ToList();
        string who = crew.Count == 0 ? "nobody you can see" : string.Join(" and ", crew.Take(3));
        bool takingOff = round.shipIsLeaving;
        // While the ship is taking off, the plea uses 6 instead of 20 under the "shutout" key, and
        // the talk request also drops from 10 to 6.
        AddEvent(takingOff
            ? "The ship is taking off and the doors are shut with you outside! " + who + " inside. Beg them to open up NOW."
            : "The ship's doors are shut and you're outside, at the door. Inside: " + who + ". Ask them to open it and let you in.",
            "shutout", takingOff ? 6f : 20f, true);
        if (crew.Count > 0) MustTalk(takingOff
            ? "the ship is leaving without you: beg them to open the door, panicked, the way this player would"
            : "you're locked out of the ship: ask them to open the door, the way a player would (\"guys, open the door\")",
            takingOff ? 6f : 10f);
    }
    /// <summary>
    /// Returns true whenever the shut-out timer is running, whether the mimic is still walking to
    /// the door or already standing within 1.5 m of it.
    /// </summary>
    private bool WaitAtShutDoor()
    {
        if (shutOutSince < 0) return false;
        if (FlatDistance(transform.position, shutOutDoor) > 1.5f) GoTo(shutOutDoor, false);
        else Stop();
        return true;
    }
    /// <summary>
    /// The mimic wants in if it is already heading to the ship, if its target is inside, or if the
    /// ship is leaving with any living player aboard.
    /// </summary>
    private bool WantsInShip(StartOfRound round) =>
        Current == Behaviour.GoToShip
        || (Target != null && Target.isInHangarShipRoom)
        || (round.shipIsLeaving && AlivePlayers().Any(p => p.isInHangarShipRoom));

    /// <summary>The monster has picked a player as its target and moves toward them.</summary>
    private static bool Hunting(EnemyAI e) => e.targetPlayer != null && e.movingTowardsTargetPlayer;

    /// <summary>
    /// Matches the runtime class name as a string. A type not listed makes the mimic flee at 8 m,
    /// under the enemy type's name or "monster". A few cases depend on the behaviour state index.
    /// For example, a nutcracker in state 2 makes the mimic flee from 40 m instead of 15, and a
    /// maneater in state 0 is ignored as a baby.
    /// </summary>
    private static Danger Judge(EnemyAI e)
    {
        int state = e.currentBehaviourStateIndex;
        switch (e.GetType().Name)
        {
            case "DoublewingAI":
                return new Danger("manticoil", Reaction.Ignore);
            case "DocileLocustBeesAI":
                return new Danger("locusts", Reaction.Ignore);
            case "DressGirlAI":
                return new Danger("", Reaction.Ignore);
            case "FlowerSnakeEnemy":
                return new Danger("tulip snake", Reaction.Ignore);
            case "SnowmanSimpleAI":
                return new Danger("snowman", Reaction.Ignore);
            case "HoarderBugAI":
                // Hunting means the monster has a target player and is moving toward them, so a
                // chasing bug or hawk sends the mimic running from farther away.
                return Hunting(e)
                    ? new Danger("hoarding bug", Reaction.Flee, 12f)
                    : new Danger("hoarding bug", Reaction.BackAway, 3f);
            case "ButlerEnemyAI":
                return new Danger("butler", Reaction.BackAway, 3f);
            case "PufferAI":
                return new Danger("spore lizard", Reaction.BackAway, 5f);
            case "BaboonBirdAI":
                return Hunting(e)
                    ? new Danger("baboon hawk", Reaction.Flee, 20f)
                    : new Danger("baboon hawk", Reaction.BackAway, 8f);
            case "GiantKiwiAI":
                return Hunting(e)
                    ? new Danger("sapsucker", Reaction.Flee, 25f)
                    : new Danger("sapsucker", Reaction.BackAway, 12f);
            case "SpringManAI":
                return new Danger("coil-head", Reaction.BackAway, 10f);
            case "FlowermanAI":
                return new Danger("bracken", Reaction.BackAway, 12f);
            case "BlobAI":
                return new Danger("slime", Reaction.BackAway, 5f);
            case "CentipedeAI":
                return new Danger("snare flea", Reaction.BackAway, 5f);
            case "MouthDogAI":
                return new Danger("eyeless dog", Reaction.Sneak, 25f);
            case "SandSpiderAI":
                return new Danger("spider", Reaction.Flee, 15f);
            case "CrawlerAI":
                return new Danger("thumper", Reaction.Flee, 20f);
            case "NutcrackerEnemyAI":
                return new Danger("nutcracker", Reaction.Flee, state == 2 ? 40f : 15f);
            case "ForestGiantAI":
                return new Danger("giant", Reaction.Flee, 40f);
            case "SandWormAI":
                return new Danger("worm", Reaction.Flee, 20f);
            case "RadMechAI":
                return new Danger("old bird", Reaction.Flee, 45f);
            case "ClaySurgeonAI":
                return new Danger("barber", Reaction.Flee, 10f);
            case "BushWolfEnemy":
                return new Danger("kidnapper fox", Reaction.Flee, 20f);
            case "CaveDwellerAI":
                return state == 0
                    ? new Danger("maneater baby", Reaction.Ignore)
                    : new Danger("maneater", Reaction.Flee, 15f);
            case "RedLocustBees":
                return state >= 1
                    ? new Danger("bees", Reaction.Flee, 15f)
                    : new Danger("bees", Reaction.BackAway, 6f);
            case "ButlerBeesEnemyAI":
                return new Danger("hornets", Reaction.Flee, 15f);
            case "JesterAI":
                return state >= 1
                    ? new Danger("jester", Reaction.Flee, 40f)
                    : new Danger("jester box", Reaction.BackAway, 6f);
            case "MaskedPlayerEnemy":
                // Another mimic's disguise is ignored, and so is any Masked while host services
                // are missing or still setting it up. Only other Masked enemies are fled from.
                return MimicDisguise.Of(e) != null
                    || HostServices.Instance == null || HostServices.Instance.SettingUp((MaskedPlayerEnemy)e)
                    ? new Danger("Masked", Reaction.Ignore)
                    : new Danger("Masked", Reaction.Flee, 15f);
            default:
                return new Danger(e.enemyType != null ? e.enemyType.enemyName : "monster", Reaction.Flee, 8f);
        }
    }

    /// <summary>
    /// Leaves out the mimic itself, dead or inactive enemies, enemies on the other side of the
    /// facility entrance and disguised mimics.
    /// </summary>
    private bool IsMonster(EnemyAI e) =>
        e != null && e != Masked && !e.isEnemyDead && e.gameObject.activeInHierarchy
        && e.isOutside == Masked.isOutside && MimicDisguise.Of(e) == null;

    /// <summary>
    /// Without an eye transform, aims 1 m above the enemy's root.
    /// </summary>
    private static Vector3 MonsterPoint(EnemyAI e) =>
        e.eye != null ? e.eye.position : e.transform.position + Vector3.up;

    /// <summary>
    /// Sight is blocked by any hit between the head and the monster point on the game's room and
    /// default layers; trigger colliders are ignored.
    /// </summary>
    private bool CanSee(EnemyAI e) =>
        !Physics.Linecast(Head, MonsterPoint(e), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    private IEnumerable<EnemyAI> Monsters(float range)
    {
        var round = RoundManager.Instance;
        if (round == null) return Enumerable.Empty<EnemyAI>();
        return round.SpawnedEnemies.Where(IsMonster)
            .Where(e => Vector3.Distance(e.transform.position, transform.position) < range);
    }

    private EnemyAI NearestMonster() =>
        Monsters(30f).Where(e => Judge(e).Reaction != Reaction.Ignore)
            .OrderBy(e => Vector3.Distance(e.transform.position, transform.position)).FirstOrDefault();

    private void PerceiveThreats()
    {
        if (Time.time < nextThreatScan) return;
        nextThreatScan = Time.time + 0.4f;
        // Dead or destroyed monsters are pruned so the set does not hold stale entries.
        monstersSeen.RemoveWhere(e => e == null || e.isEnemyDead);
        EnemyAI best = null;
        Danger bestDanger = default;
        float bestDistance = 0f;
        foreach (var e in Monsters(50f))
        {
            var danger = Judge(e);
            if (danger.Reaction == Reaction.Ignore) continue;
            float distance = Vector3.Distance(e.transform.position, transform.position);
            // Beyond 4 m a monster counts only if line of sight is clear; closer ones are sensed
            // even through walls.
            if (distance > 4f && !CanSee(e)) continue;
            // Add returns true only on the first sighting, so each monster gets a single "you
            // spot" event, and only if it is under 30 m. The glance is skipped while fleeing or
            // attacking.
            if (monstersSeen.Add(e) && distance < 30f)
            {
                AddEvent($"You spot a {danger.Name} {distance:0} m away.", null, 0f, false);
                if (Current != Behaviour.Flee && Current != Behaviour.Attack)
                    LookAtPoint(MonsterPoint(e), Random.Range(1f, 2f));
            }
            if (distance > danger.Range) continue;
            // Example: a bracken at 10 m (BackAway, range 12) and a thumper at 18 m (Flee, range
            // 20) are both in range. The thumper wins on reaction even though the bracken is
            // closer.
            if (best == null || danger.Reaction > bestDanger.Reaction
                || (danger.Reaction == bestDanger.Reaction && distance < bestDistance))
            { best = e; bestDanger = danger; bestDistance = distance; }
        }
        // A lunge in progress is never interrupted by a threat.
        if (best == null || (Current == Behaviour.Attack && lunging)) return;
        // reacts after a short delay, not at once
        if (!Fleeing || fleeMonster != best)
        {
            // A reaction time is set when none exists or the stored one is more than 8 s old. It
            // falls 0.2–0.55 s ahead, or 0.12–0.33 s when the monster is within 4 m. Already
            // fleeing the same monster skips the wait.
            if (!reactAt.TryGetValue(best, out float at) || Time.time - at > 8f)
                reactAt[best] = at = Time.time + Random.Range(0.2f, 0.55f) * (bestDistance < 4f ? 0.6f : 1f);
            if (Time.time < at) return;
        }
        switch (bestDanger.Reaction)
        {
            case Reaction.Flee:
                StartFlee(best, bestDanger, FleeStyle.Run, Random.Range(4f, 7f), bestDistance);
                break;
            case Reaction.Sneak:
                StartFlee(best, bestDanger, FleeStyle.Sneak, Random.Range(4f, 6f), bestDistance);
                break;
            case Reaction.BackAway:
                StartFlee(best, bestDanger, FleeStyle.BackAway, Random.Range(2f, 3.5f), bestDistance);
                break;
        }
    }

    /// <summary>
    /// fleeUntil only ever grows. Repeat calls for the same monster and style just stretch the
    /// behaviour end time and return before any event or talk.
    /// </summary>
    private void StartFlee(EnemyAI e, Danger danger, FleeStyle style, float seconds, float distance)
    {
        bool fresh = !Fleeing || fleeMonster != e || fleeStyle != style;
        fleeMonster = e;
        fleeFrom = null;
        fleeOrigin = e.transform.position;
        fleeStyle = style;
        fleeUntil = Mathf.Max(fleeUntil, Time.time + seconds);
        if (!fresh) { behaviourUntil = fleeUntil; return; }
        SetBehaviour(Behaviour.Flee, null, fleeUntil - Time.time);
        if (style == FleeStyle.Run)
        {
            // The event key includes the monster's instance id, so each monster has its own repeat
            // limit.
            AddEvent($"A {danger.Name} is {distance:0} m from you! You're running.", "flee" + e.GetInstanceID(), 15, true);
            if (Crew(30f).Any()) MustTalk("warn the others about the " + danger.Name + ", short, like a player shouting on voice chat", 6f);
        }
        else
        {
            AddEvent((style == FleeStyle.Sneak ? "You're sneaking away from a " : "You're backing away from a ") + danger.Name + ".", "away" + e.GetInstanceID(), 30, false);
            // Only these three monsters are called out while backing away or sneaking, and only
            // with crew within 25 m.
            if ((danger.Name == "coil-head" || danger.Name == "bracken" || danger.Name == "eyeless dog") && Crew(25f).Any())
                MustTalk("tell the others there's a " + danger.Name + ", the way players call it out", 6f);
        }
        Plugin.Log.LogDebug($"{Copied.playerUsername}'s Masked: {style} from {danger.Name} at {distance:0} m");
    }

    private JArray MonstersJson()
    {
        var json = new JArray();
        // The four nearest monsters within 40 m are taken first and filtered after. Nameless ones
        // and those beyond 10 m out of sight are dropped, so the array can hold fewer than four
        // even when more are visible farther out.
        foreach (var e in Monsters(40f).OrderBy(e => Vector3.Distance(e.transform.position, transform.position)).Take(4))
        {
            var danger = Judge(e);
            float distance = Vector3.Distance(e.transform.position, transform.position);
            if (danger.Name.Length == 0 || (distance > 10f && !CanSee(e))) continue;
            json.Add(new JObject
            {
                ["name"] = danger.Name,
                ["distance_m"] = Mathf.RoundToInt(distance),
                ["chasing"] = Hunting(e) ? e.targetPlayer.playerUsername : ""
            });
        }
        return json;
    }
}
