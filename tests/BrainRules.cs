// The mimic brain's rules: who answers, repeats, attack gates, actions, monsters, talk, events, task resumes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using PlayerMimics;
using UnityEngine;
using Xunit;
using B = PlayerMimics.MimicBrain.Behaviour;

namespace Tests;

/// <summary>
/// Each test plays a small world, then reads and writes MimicBrain's private fields and calls its
/// private methods by name through Harmony's Traverse and AccessTools. A renamed private member
/// therefore breaks these tests only when they run. Every test returns at once when
/// Fresh.Elsewhere() is true.
/// </summary>
public class BrainRules
{
    /// <summary>
    /// These empty enemy types exist only for their class name, which Monster also copies into
    /// enemyType.enemyName. The Judge results expected below differ between them by that name and
    /// the state index alone.
    /// </summary>
    public class HoarderBugAI : EnemyAI { }
    public class MouthDogAI : EnemyAI { }
    public class SpringManAI : EnemyAI { }
    public class NutcrackerEnemyAI : EnemyAI { }
    public class CaveDwellerAI : EnemyAI { }
    public class Gloop : EnemyAI { }

    static PlayerControllerB[] Crew => StartOfRound.Instance.allPlayerScripts;
    /// <summary>
    /// Returns the i-th crew member other than the copied player, in allPlayerScripts order.
    /// ElementAt throws when there are fewer than i + 1 others, so ReplyScore and TalkPolicy need
    /// at least three players in the world.
    /// </summary>
    static PlayerControllerB Other(MimicBrain b, int i) => Crew.Where(p => p != b.Copied).ElementAt(i);
    /// <summary>
    /// Places a player at the brain's height, dx metres along x and dz along z from it. Put(s, b,
    /// 5) gives a distance of exactly 5 m, and Put(p, b, 10, 10) gives about 14.1 m.
    /// </summary>
    static void Put(PlayerControllerB p, MimicBrain b, float dx, float dz = 0) => p.transform.position = b.transform.position + new Vector3(dx, 0, dz);
    static T Get<T>(object o, string field) => Traverse.Create(o).Field(field).GetValue<T>();
    static void Set(object o, string field, object value) => Traverse.Create(o).Field(field).SetValue(value);
    /// <summary>
    /// MethodInfo.Invoke needs a value for every parameter, optional ones included, which is why
    /// the callers below pass full argument lists, such as nine for Apply.
    /// </summary>
    static object Call(MimicBrain b, string method, params object[] args) => AccessTools.Method(typeof(MimicBrain), method).Invoke(b, args);
    /// <summary>
    /// Returns only the texts of the brain's timed events list, in list order.
    /// </summary>
    static IEnumerable<string> Events(MimicBrain b) => Get<List<(float, string)>>(b, "events").Select(e => e.Item2);

    // Lands, spawns one Masked (or more), lets it settle, then runs the checks on the first brain.
    static void Run(Action<MimicBrain> check, string[] spawns = null, params (string, string, string)[] settings)
    {
        var root = World.Root();
        World.Set(root, settings.Prepend(("Brain", "UseLlm", "false")).ToArray());
        var steps = new List<object> { "land" };
        steps.AddRange(spawns ?? new[] { "spawn" });
        steps.AddRange(new object[] { "wait 2", (Action)(() => check(MimicBrain.All[0])), "quit" });
        World.Play(root, steps.ToArray());
    }

    [Fact]
    public void ReplyScore()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            PlayerControllerB s = Other(b, 0), o = Other(b, 1), me = b.Copied;
            float Score(PlayerControllerB who, string text) => b.ReplyScore(who, text);
            Put(s, b, 5); Put(o, b, -30); Put(me, b, 0, 8);
            // The expected scores read as the speaker's distance in metres, plus 100 when the line
            // does not name the brain. For s at 5 m that gives 105 for a plain greeting and 5 once
            // named; -1 means no answer.
            Assert.Equal(105, Score(s, "hello there"), 2);
            // The upper-cased name still counts as naming the brain.
            Assert.Equal(5, Score(s, $"Hey {b.Name.ToUpper()}, come here"), 2);
            // A line naming someone else, here o, is not for the brain even from a speaker 5 m
            // away.
            Assert.Equal(-1, Score(s, $"{o.playerUsername}, come here"));
            // Range edges: an unnamed line is refused at 20 m, while a named one is still taken at
            // 20 m (score 20) and refused at 26 m.
            Put(s, b, 20);
            Assert.Equal(-1, Score(s, "hello there"));
            Assert.Equal(20, Score(s, $"{b.Name} over here"), 2);
            Put(s, b, 26);
            Assert.Equal(-1, Score(s, $"{b.Name} over here"));
            Put(s, b, 5);
            // A speaker inside the factory gets -1 at 5 m, even when naming the brain.
            s.isInsideFactory = true;
            Assert.Equal(-1, Score(s, b.Name));
            s.isInsideFactory = false;
            // the real player's own voice, unless solo or renamed
            Assert.Equal(-1, Score(me, "hello there"));
            // With SoloMode the copied player at 8 m scores 108: 8 m plus 100 for not naming the
            // brain.
            Cfg.SoloMode.Value = true;
            Assert.Equal(108, Score(me, "hello there"), 2);
            Cfg.SoloMode.Value = false;
            // After a rename the copied player's voice counts without SoloMode, the old username
            // no longer addresses the brain, and the new name Zed matches in lower case.
            b.Disguise.Renamed = true; b.Disguise.Name = "Zed";
            Assert.Equal(108, Score(me, "hello there"), 2);
            Assert.Equal(-1, Score(s, $"{me.playerUsername}, come here"));
            Assert.Equal(5, Score(s, "zed, come here"), 2);
            // A dead Masked answers nobody.
            b.Masked.isEnemyDead = true;
            Assert.Equal(-1, Score(s, "zed, come here"));
            b.Masked.isEnemyDead = false;
        });
    }

    [Fact]
    public void RepeatCheck()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            bool Repeat(string text) => (bool)Call(b, "IsRepeat", text);
            // This is the brain's live list, so the lines added here are what IsRepeat compares
            // against.
            var said = Get<List<string>>(b, "saidRecently");
            said.Add("is it here");
            // Word order, case and punctuation do not matter: "It is here, now!" repeats "is it
            // here".
            Assert.True(Repeat("It is here, now!"));
            Assert.False(Repeat("let's go inside"));
            said.Add("where is the ship");
            // "where is the door" shares three of four words with "where is the ship" and counts
            // as a repeat.
            Assert.True(Repeat("where is the door"));
            // a reply may reuse more words
            Set(b, "replyTo", Other(b, 0));
            // With replyTo set, the three-word overlap passes, but the same sentence with other
            // case and punctuation is still a repeat.
            Assert.False(Repeat("where is the door"));
            Assert.True(Repeat("Where is the ship?"));
        });
    }

    [Fact]
    public void CanAttack()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            var s = Other(b, 0);
            int id = (int)s.playerClientId;
            string Why() => (b.CanAttack(out var why) ? "yes: " : "no: ") + why;
            Put(s, b, 5);
            // Starts from BlendIn with cover intact, so each following check isolates one reason
            // to attack.
            b.Current = B.BlendIn; b.CoverBlown = false;
            b.SecondsWithGroup = 70.8f; // 19.2 s left reads as 20
            Assert.Equal("no: too early: blend in for 20 more seconds", Why());
            b.SecondsWithGroup = 90f;
            Assert.Equal("yes: you've spent enough time with them", Why());
            // At 40 s the 90 s time gate fails, so each following yes comes from its own reason
            // alone.
            b.SecondsWithGroup = 40f;

            var suspicion = Get<Dictionary<int, float>>(b, "suspicion");
            // Suspicion allows an attack from 0.7 upward: 0.69 is refused and 0.7 accepted. The
            // copied player's 1.0 is not counted.
            suspicion[id] = 0.69f;
            suspicion[(int)b.Copied.playerClientId] = 1f; // the copied player isn't audience
            Assert.StartsWith("no:", Why());
            suspicion[id] = 0.7f;
            Assert.Equal("yes: your cover is about to blow", Why());
            suspicion.Clear();

            var foundOut = Get<HashSet<int>>(b, "foundOut");
            // A player who found the brain out allows an attack only while that player is alive.
            foundOut.Add(id);
            Assert.Equal("yes: they figured out what you are", Why());
            s.isPlayerDead = true;
            Assert.StartsWith("no:", Why());
            s.isPlayerDead = false;
            foundOut.Clear();

            // threatenedUntil is a Time.time deadline: 1 s ahead allows an attack, 0.01 s past
            // refuses it.
            Set(b, "threatenedUntil", Time.time + 1f);
            Assert.Equal("yes: you were attacked", Why());
            Set(b, "threatenedUntil", Time.time - 0.01f);
            Assert.StartsWith("no:", Why());

            // Being alone with s allows an attack once it has lasted somewhere between 5 and 7 s,
            // under a lower time-with-group gate that 40 s passes.
            Set(b, "aloneWith", s);
            Set(b, "aloneSince", Time.time - 7f);
            Assert.Equal($"yes: {s.playerUsername} is alone with you and nobody else would see", Why());
            Set(b, "aloneSince", Time.time - 5f);
            Assert.StartsWith("no:", Why());
            Set(b, "aloneSince", Time.time - 7f);
            b.SecondsWithGroup = 29f; // AloneAttackSeconds is 30
            // The refusal still counts down to the full gate: 90 - 29 = 61 seconds.
            Assert.Equal("no: too early: blend in for 61 more seconds", Why());
            Set(b, "aloneWith", null);

            // An attack already running, or blown cover, reports as already attacking whatever the
            // gates above say; NoAttack still refuses it.
            b.Current = B.Attack;
            Assert.Equal("yes: already attacking", Why());
            b.Current = B.BlendIn; b.CoverBlown = true;
            Assert.Equal("yes: already attacking", Why());
            Cfg.NoAttack.Value = true;
            Assert.Equal("no: attacking is turned off", Why());
        });
    }

    [Fact]
    public void ParseAction()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            // ParseAction is static, so Invoke gets null as its instance.
            object Parse(string a) => AccessTools.Method(typeof(MimicBrain), "ParseAction").Invoke(null, new object[] { a });
            var names = new Dictionary<string, B>
            {
                ["blend_in"] = B.BlendIn, ["follow"] = B.Follow, ["stare"] = B.Stare, ["wander"] = B.Wander,
                ["lure"] = B.Lure, ["attack"] = B.Attack, ["flee"] = B.Flee, ["emote"] = B.Emote,
            };
            // Each name parses to its behaviour, and ActionName turns that behaviour back into the
            // same name.
            foreach (var (name, behaviour) in names)
            {
                Assert.Equal(behaviour, Parse(name));
                Assert.Equal(name, MimicBrain.ActionName(behaviour));
            }
            // Parsing is exact: task names, another case, a leading space or an empty string all
            // give null.
            foreach (var unknown in new[] { "pick_up", "go_to_ship", "Attack", " follow", "" }) Assert.Null(Parse(unknown));
            // every name the ForceBehaviour setting offers parses
            var offered = Regex.Match(Cfg.ForceBehaviour.Description.Description, @"\(([^)]*)\)").Groups[1].Value.Split(", ");
            Assert.Equal(names.Keys.OrderBy(n => n), offered.OrderBy(n => n));

            // Apply: the action is normalised, unknown or refused becomes Follow, the forced one wins
            var s = Other(b, 0);
            Put(s, b, 5);
            // Targets s by lower-case username. The five empty strings, the empty item map and
            // false fill the remaining parameters, which Invoke requires.
            void Apply(string action) => Call(b, "Apply", action, s.playerUsername.ToLower(), "", "", "", "", "", new Dictionary<string, GrabbableObject>(), false);
            // Zero seconds with the group fails the time gate, so the later attack request is
            // refused.
            b.SecondsWithGroup = 0f;
            // Apply trims and lower-cases the action even though ParseAction itself rejects spaces
            // and capitals.
            Apply(" Stare ");
            Assert.Equal((B.Stare, s), (b.Current, b.Target));
            Apply("dance");
            Assert.Equal(B.Follow, b.Current);
            b.SetBehaviour(B.BlendIn);
            // A refused attack falls back to Follow, as the unknown "dance" did.
            Apply("attack");
            Assert.Equal(B.Follow, b.Current);
            // The forced behaviour, itself trimmed, wins over the requested stare.
            Cfg.ForceBehaviour.Value = " Wander ";
            Apply("stare");
            Assert.Equal(B.Wander, b.Current);
        });
    }

    [Fact]
    public void DoorErrandSide()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            // StartTask gets the action, an empty string, null and an empty item map, and returns
            // whether a task began.
            bool Start(string action) => (bool)Call(b, "StartTask", action, "", null, new Dictionary<string, GrabbableObject>());
            foreach (var outside in new[] { true, false })
            {
                b.SetBehaviour(B.BlendIn);
                b.Masked.isOutside = outside;
                // Asking for the side the Masked already stands on is refused and leaves BlendIn
                // in place.
                Assert.False(Start(outside ? "go_outside" : "go_inside"));
                Assert.Equal(B.BlendIn, b.Current);
                Assert.True(Start(outside ? "go_inside" : "go_outside"));
                // The chosen door's isEntranceToBuilding equals the Masked's isOutside, so from
                // outside it heads for the door's outside side.
                Assert.Equal((B.Entrance, outside), (b.Current, Get<EntranceTeleport>(b, "taskDoor").isEntranceToBuilding));
            }
        });
    }

    static string Judge(EnemyAI e)
    {
        // Judge is private and static. Its result is read field by field through Traverse and
        // formatted as "name reaction range".
        var d = Traverse.Create(AccessTools.Method(typeof(MimicBrain), "Judge").Invoke(null, new object[] { e }));
        return $"{d.Field("Name").GetValue()} {d.Field("Reaction").GetValue()} {d.Field("Range").GetValue()}";
    }

    static T Monster<T>(MimicBrain b, float dz, int state = 0, bool spawned = true) where T : EnemyAI
    {
        // Creates the enemy dz metres along z from the brain, always outside, with the given state
        // index. spawned: false keeps it off RoundManager.SpawnedEnemies, so it is only judged
        // directly.
        var go = new GameObject(typeof(T).Name);
        go.transform.position = b.transform.position + new Vector3(0, 0, dz);
        var e = go.AddComponent<T>();
        e.enemyType = new EnemyType { enemyName = typeof(T).Name };
        e.isOutside = true;
        e.currentBehaviourStateIndex = state;
        if (spawned) RoundManager.Instance.SpawnedEnemies.Add(e);
        return e;
    }

    [Fact]
    public void MonsterReactions()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // Monsters noticing mimics is off and the brain is forced to stare, so Current should
        // leave Stare only through a flee reaction.
        World.Set(root, ("Brain", "UseLlm", "false"), ("Brain", "MonstersNoticeMimics", "false"), ("Debug", "ForceBehaviour", "stare"));
        MimicBrain b = null;
        EnemyAI dog = null, near = null;
        // Reads "none" unless the brain is fleeing; otherwise it gives the flee style and which
        // monster is fled, as dog, near or other.
        string Reaction() => b.Current == B.Flee ? Get<object>(b, "fleeStyle") + " " + (Get<EnemyAI>(b, "fleeMonster") == dog ? "dog" : Get<EnemyAI>(b, "fleeMonster") == near ? "near" : "other") : "none";
        World.Play(root, "land", "spawn", "wait 2", (Action)(() =>
        {
            b = MimicBrain.All[0];
            var bug = Monster<HoarderBugAI>(b, 0, spawned: false);
            // A hoarding bug that is idle or only has a target gets BackAway at 3 m; once it moves
            // towards its target it gets Flee at 12 m.
            Assert.Equal("hoarding bug BackAway 3", Judge(bug));
            bug.targetPlayer = Crew[0];
            Assert.Equal("hoarding bug BackAway 3", Judge(bug));
            bug.movingTowardsTargetPlayer = true;
            Assert.Equal("hoarding bug Flee 12", Judge(bug));
            Assert.Equal("eyeless dog Sneak 25", Judge(Monster<MouthDogAI>(b, 0, spawned: false)));
            // State index matters: the nutcracker's range grows from 15 m in state 1 to 40 m in
            // state 2, and a cave dweller in state 0 is an ignored baby but is fled at 15 m in
            // state 1. The unknown Gloop keeps its enemyName and gets Flee at 8 m.
            Assert.Equal("nutcracker Flee 15", Judge(Monster<NutcrackerEnemyAI>(b, 0, 1, false)));
            Assert.Equal("nutcracker Flee 40", Judge(Monster<NutcrackerEnemyAI>(b, 0, 2, false)));
            Assert.Equal("maneater baby Ignore 0", Judge(Monster<CaveDwellerAI>(b, 0, 0, false)));
            Assert.Equal("maneater Flee 15", Judge(Monster<CaveDwellerAI>(b, 0, 1, false)));
            Assert.Equal("Gloop Flee 8", Judge(Monster<Gloop>(b, 0, spawned: false)));
            Assert.Equal("Masked Ignore 0", Judge(b.Masked));

            b.SetBehaviour(B.Stare, null, 999f);
            Monster<SpringManAI>(b, 12); // backs away within 10 m only
        }), "wait 2", (Action)(() =>
        {
            // The coil-head at 12 m is logged as spotted but, being beyond its range, starts no
            // reaction.
            Assert.Equal("none", Reaction());
            Assert.Contains(Events(b), e => e.StartsWith("You spot a coil-head"));
            // a higher reaction beats a nearer lower one
            dog = Monster<MouthDogAI>(b, 20);
            Monster<HoarderBugAI>(b, 2);
        }), "wait 2", (Action)(() =>
        {
            Assert.Equal("Sneak dog", Reaction());
            // Killing every other enemy, clearing fleeUntil and staring again leaves the next pair
            // alone to decide the reaction.
            foreach (var e in RoundManager.Instance.SpawnedEnemies) if (e != b.Masked) e.isEnemyDead = true;
            Set(b, "fleeUntil", 0f);
            b.SetBehaviour(B.Stare, null, 999f);
            // same reaction: the nearer one
            Monster<CrawlerAI>(b, 14);
            // Two crawlers with the same Run reaction, at 14 m and 6 m: the nearer one is chosen.
            near = Monster<CrawlerAI>(b, 6);
        }), "wait 2", (Action)(() => Assert.Equal("Run near", Reaction())), "quit");
        // Repeated after quit, so this fails if the played steps stopped early and b is still null
        // or the reaction differs.
        Assert.Equal("Run near", Reaction());
    }

    [Fact]
    public void TalkPolicy()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            // The second spawn, placed by "spawn 20 36", is All[1], another mimic whose recent
            // line can block small talk.
            var other = MimicBrain.All[1];
            PlayerControllerB s = Other(b, 0), o = Other(b, 1);
            string Talk()
            {
                var (talk, why) = ((bool, string))Call(b, "TalkPolicy");
                return (talk ? "yes: " : "no: ") + why;
            }
            float now = Time.time;
            // Baseline: all crew about 14.1 m away, the other mimic 4 m away but silent for 100 s,
            // small talk 100 s off and nothing heard lately, so there is nothing to say.
            foreach (var p in Crew) Put(p, b, 10, 10);
            other.transform.position = b.transform.position + new Vector3(0, 0, 4);
            Set(other, "lastLine", -100f);
            Set(b, "nextSmallTalk", now + 100f);
            Set(b, "lastHeardAt", -100f);
            Assert.Equal("no: nothing to answer", Talk());

            Set(b, "replyTo", s);
            // A reply stays owed for under 15 s after replyAt: 14.9 s is answered, 15 s is not.
            Set(b, "replyAt", now - 14.9f);
            Assert.Equal("yes: answer " + s.playerUsername, Talk());
            Set(b, "replyAt", now - 15f);
            Assert.Equal("no: nothing to answer", Talk());
            Set(b, "replyAt", now);
            // At least 4 s must pass since the brain's own last line: 3.9 s blocks, 4 s allows.
            Set(b, "lastLine", now - 3.9f);
            Assert.Equal("no: you just said something", Talk());
            Set(b, "lastLine", now - 4f);
            Assert.Equal("yes: answer " + s.playerUsername, Talk());
            // only the copied player near: nobody to hear
            Put(s, b, 0, 41); Put(o, b, 0, -41); Put(b.Copied, b, 3);
            // With s and o at 41 m and only the copied player near, nobody hears; at 39 m s counts
            // again.
            Assert.Equal("no: nobody is close enough to hear you", Talk());
            Put(s, b, 0, 39);
            Set(b, "replyTo", null);

            // A mustTalk reason forces speech until mustTalkUntil and is given as the reason.
            Set(b, "mustTalkWhy", "react");
            Set(b, "mustTalkUntil", now + 1f);
            Assert.Equal("yes: react", Talk());
            Set(b, "mustTalkUntil", now - 0.1f);
            Assert.Equal("no: nothing to answer", Talk());

            const string small = "yes: optional: one short natural remark, or stay quiet";
            // Small talk needs nextSmallTalk to be due and more than 8 s since anything was heard:
            // 8.1 s allows, 7.9 s does not.
            Set(b, "nextSmallTalk", now);
            Set(b, "lastHeardAt", now - 8.1f);
            Assert.Equal(small, Talk());
            Set(b, "lastHeardAt", now - 7.9f);
            Assert.Equal("no: nothing to answer", Talk());
            Set(b, "lastHeardAt", -100f);
            Set(other, "lastLine", now - 5f);
            Assert.Equal("no: nothing to answer", Talk());
            other.transform.position = b.transform.position + new Vector3(0, 0, 41);
            Assert.Equal(small, Talk());
        }, new[] { "spawn", "spawn 20 36" });
    }

    [Fact]
    public void EventCooldownsAndCap()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"));
        MimicBrain b = null;
        World.Play(root, "land", "spawn", "wait 2", (Action)(() =>
        {
            b = MimicBrain.All[0];
            // Events sharing a key within its 10 s cooldown are dropped, so k2 goes while o1,
            // under another key, stays. The keyless n is kept twice. The filter keeps only this
            // step's texts.
            b.AddEvent("k1", "key", 10f);
            b.AddEvent("k2", "key", 10f);
            b.AddEvent("o1", "other", 10f);
            b.AddEvent("n");
            b.AddEvent("n");
            Assert.Equal(new[] { "k1", "o1", "n", "n" }, Events(b).Where(t => t.Length == 2 || t == "n"));
        }), "wait 6", (Action)(() => b.AddEvent("k3", "key", 10f)), "wait 5", (Action)(() =>
        {
            // the dropped k3 did not restart the cooldown
            b.AddEvent("k4", "key", 10f);
            // Timeline: k1 at about 0 s, k3 dropped at about 6 s, k4 kept at about 11 s. Had k3
            // restarted the cooldown, k4 would have fallen within 10 s of it.
            Assert.Contains("k4", Events(b));
            Assert.DoesNotContain("k3", Events(b));
            Set(b, "urgent", false);
            // k5 falls inside k4's cooldown and is dropped, and a dropped event does not set
            // urgent even with decideNow.
            b.AddEvent("k5", "key", 10f, decideNow: true);
            Assert.False(Get<bool>(b, "urgent"));
            b.AddEvent("u", decideNow: true);
            Assert.True(Get<bool>(b, "urgent"));
            // Fifteen more events leave only e3 to e14: the list holds at most twelve and drops
            // the oldest, the earlier events included.
            for (var i = 0; i < 15; i++) b.AddEvent("e" + i);
            Assert.Equal(Enumerable.Range(3, 12).Select(i => "e" + i), Events(b));
        }), "quit");
    }

    [Fact]
    public void FinishTaskResumes()
    {
        if (Fresh.Elsewhere()) return;
        Run(b =>
        {
            var s = Other(b, 0);
            Put(s, b, 5);
            // BeginTask gets the task, null and 20f.
            void Begin(B task) => Call(b, "BeginTask", task, null, 20f);
            // Sets the resume fields directly, then calls FinishTask with an optional event text
            // and an optional follow-up behaviour.
            void Finish(B resume, string evt = null, B? then = null)
            {
                Set(b, "resumeBehaviour", resume);
                Set(b, "resumeTarget", s);
                Call(b, "FinishTask", evt, then);
            }
            // Follow on s is the objective that the two stacked tasks must hand back.
            b.SetBehaviour(B.Follow, s, 25f);
            Begin(B.GoToShip);
            Begin(B.Drop); // a task on top of a task keeps the first objective
            Assert.Equal((B.Follow, s), (Get<B>(b, "resumeBehaviour"), Get<PlayerControllerB>(b, "resumeTarget")));
            Call(b, "FinishTask", null, null);
            Assert.Equal((B.Follow, s), (b.Current, b.Target));
            // Stare is not kept: starting a task from it records BlendIn to resume.
            b.SetBehaviour(B.Stare, s, 5f);
            Begin(B.PickUp);
            Assert.Equal(B.BlendIn, Get<B>(b, "resumeBehaviour"));

            // A resume target who has died gives BlendIn with no target.
            s.isPlayerDead = true;
            Finish(B.Follow);
            Assert.Equal((B.BlendIn, (PlayerControllerB)null), (b.Current, b.Target));
            s.isPlayerDead = false;
            // A task recorded as the resume behaviour gives BlendIn.
            Finish(B.PickUp);
            Assert.Equal(B.BlendIn, b.Current);
            // With no time in the group the follow-up Attack is refused, and the result is BlendIn
            // rather than the recorded Follow.
            b.SecondsWithGroup = 0f;
            Finish(B.Follow, then: B.Attack);
            Assert.Equal(B.BlendIn, b.Current);
            Set(b, "urgent", false);
            // An event text given to FinishTask is recorded and sets urgent.
            Finish(B.Follow, "You gave up.");
            Assert.Contains("You gave up.", Events(b));
            Assert.True(Get<bool>(b, "urgent"));
            // an attack or lure still possible resumes on its target
            b.SecondsWithGroup = 100f;
            Finish(B.Attack);
            Assert.Equal((B.Attack, s), (b.Current, b.Target));
            Finish(B.Lure);
            Assert.Equal((B.Lure, s), (b.Current, b.Target));
        });
    }
}
