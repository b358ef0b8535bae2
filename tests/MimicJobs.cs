// Jobs 6, 7, 10, 11, 12 and 13 of shared/JOBS.md, through the plug-in as the example host joins it.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Each test writes settings with World.Set, plays a scripted round with World.Play and checks the
/// log; Actions among the string steps run at that moment in the round to move things or assert
/// live state.
/// </summary>
public class MimicJobs
{
    /// <summary>
    /// Enemies are read by index, so each test relies on its own spawn order: the first one placed
    /// is Enemy(0).
    /// </summary>
    static EnemyAI Enemy(int i) => RoundManager.Instance.SpawnedEnemies[i];
    /// <summary>
    /// Ground distance with height ignored: (0, 5, 0) to (3, 0, 4) gives 5, not about 7.07.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0, a.z), new Vector3(b.x, 0, b.z));

    // Alice turns to the first Masked, so its brain overlay is on her screen.
    static readonly Action FaceIt = () =>
    {
        var a = World.Player("Alice").transform;
        var to = Enemy(0).transform.position - a.position;
        a.rotation = Quaternion.LookRotation(new Vector3(to.x, 0, to.z));
    };

    /// <summary>
    /// Returns the text after the bar of each "[screen] &lt;name&gt; | ..." line; copied is a regex
    /// piece, so \w+ takes every copy's lines, and "[screen] Bob | stare Alice ..." yields "stare
    /// Alice ...".
    /// </summary>
    static string[] Overlay(string log, string copied) =>
        Regex.Matches(log, $@"\[screen\] {copied} \| (.*)").Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void BecomesCopy()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Debug", "MimicName", "Zed"));
        // The 16 s wait lets Bob finish his 100 m run before the first spawn.
        var log = World.Play(root, new[] { "--players", "Alice,Bob" }, "land", "run Bob -100 0", "wait 16", "spawn", "spawn 10 30", "wait 3", "state",
            (Action)(() =>
            {
                // Every Masked must wear its copied player's suit, with all masks hidden and the
                // eye glow off.
                foreach (var m in RoundManager.Instance.SpawnedEnemies.Cast<MaskedPlayerEnemy>())
                {
                    Assert.Equal(m.mimickingPlayer.currentSuitID, m.currentSuit);
                    Assert.All(m.maskTypes, mask => Assert.False(mask.activeSelf));
                    Assert.False(m.maskEyesGlowLight.enabled);
                }
            }), "quit");
        // Bob is farthest, but the second takes Alice, who has fewer copies; both go by MimicName
        Assert.Contains("copies Bob as Zed, holds ", log);
        Assert.Contains("copies Alice as Zed, holds ", log);
        Assert.Contains("Alice's Masked starts out holding a ", log);
        Assert.Contains("Bob's Masked starts out holding a ", log);
    }

    [Fact]
    public void Deciding()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // The server is disposed when the test ends; the settings turn on the overlay and prompt
        // logging that produce the [decide] and [screen] lines read below.
        using var ai = new World.AiServer(root);
        World.Set(root, ("Voice", "VoiceCloningConsent", "Allow"), ("Voice", "ConsentIncludesReplay", "true"),
            ("Debug", "ShowBrainOverlay", "true"), ("Debug", "LogPrompts", "true"));
        // After the 50 s wait Alice faces the Masked and the screen is read; Bob then walks to (0,
        // 20) and faces (0, 0), which must let him see the copy and Alice together.
        var log = World.Play(root, "land", "spawn 0 10", "wait 50", FaceIt, "wait 0.1", "screen", "walk Bob 0 20", "wait 8", "face Bob 0 0", "wait 10", "quit");
        Assert.Contains("AI server is online", log);
        Assert.Matches(@"\[decide\] prompt:\n\{.*""allowed"":\[", log);
        // Takes the first logged answer; \w* lets target be empty, so
        // {"action":"stare","target":""} gives ("stare", "").
        var answer = Regex.Match(log, @"\[decide\] answer: \{""action"":""(\w+)"",""target"":""(\w*)""");
        Assert.True(answer.Success);
        var (action, target) = (answer.Groups[1].Value, answer.Groups[2].Value);
        // An overlay line for any copy must start with that action and target and call it turn 1,
        // tying the screen to the parsed answer.
        Assert.Contains(Overlay(log, @"\w+"), o => o.StartsWith($"{action} {target}") && o.Contains($"(turn 1: {action} from "));
        // Bob sees the copy and the real Alice at once: his suspicion passes 30, and the answer says he is onto it
        Assert.Matches(@"""name"":""Bob""[^}]*""suspicion_of_you"":([3-9]\d|100),", log);
        World.InOrder(log, @"""onto_you"":""Bob""", "Alice's Masked: Bob found it out (made it clear they know)");
    }

    [Fact]
    public void DecidingScriptedForcedNoAttack()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // Stare and NoAttack must hold the copy back even with Aggression 1 and AloneAttackSeconds
        // 0, the values that make it kill Alice in the Attack test.
        World.Set(root, ("Brain", "UseLlm", "false"), ("Debug", "ShowBrainOverlay", "true"), ("Debug", "ForceBehaviour", "stare"),
            ("Debug", "NoAttack", "true"), ("Brain", "Aggression", "1"), ("Brain", "AloneAttackSeconds", "0"));
        // Each FaceIt, wait and screen group adds one overlay line, three in all, with the hit on
        // Alice between the first two.
        var log = World.Play(root, new[] { "--players", "Alice,Bob" }, "land", "run Bob -100 0", "wait 16", "spawn 0 20", "wait 30", FaceIt, "wait 0.1", "screen",
            "hit Alice", "wait 10", FaceIt, "wait 0.1", "screen", "wait 10", FaceIt, "wait 0.1", "screen", "state", "quit");
        Assert.Contains("Masked #0 now copies Bob", log);
        Assert.DoesNotContain("ambushes", log);
        Assert.DoesNotContain("attacks", log);
        Assert.Contains("player Alice at (-3.0, 0.0, -1.0) in the ship, holds nothing, alive", log);
        var overlay = Overlay(log, "Bob");
        Assert.Equal(3, overlay.Length);
        Assert.All(overlay, o => Assert.Contains("scripted: stare", o));
        Assert.Contains(overlay, o => o.StartsWith("stare Alice "));
    }

    [Fact]
    public void Revive()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Revive", "DelaySeconds", "2"));
        // Bob runs 60 m off while Alice walks near Carol's spot and then faces it, so Bob dies
        // unseen and Carol in Alice's view.
        var log = World.Play(root, "land", "run Bob -60 20", "walk Carol 10 20", "walk Alice 10 14", "wait 12", "face Alice 10 20",
            "wait 1", "kill Bob", "kill Carol", "wait 1", "state", "wait 3", "state",
            (Action)(() =>
            {
                Assert.False(World.Player("Bob").deadBody.gameObject.activeSelf);
                Assert.True(World.Player("Carol").deadBody.gameObject.activeSelf);
            }), "quit");
        Assert.Contains("Bob died with nobody watching; reviving as a Masked in 2s", log);
        Assert.Contains("Carol died while Alice watched; no revive", log);
        // The revive must log after the state dump taken 1 s after the deaths, so the 2 s delay is
        // really waited out.
        World.InOrder(log, "player Carol at", "Masked #0 now copies Bob (revived)");
        Assert.Matches(@"enemy #0 Masked at \(-\d+\.\d, 0\.0, \d+\.\d\) outside, copies Bob,", log);
        Assert.DoesNotContain("copies Carol", log);
    }

    [Fact]
    public void ReviveChanceZero()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Revive", "DelaySeconds", "2"), ("Revive", "ChancePercent", "0"));
        var log = World.Play(root, "land", "run Bob -60 20", "wait 12", "kill Bob", "wait 10", "state", "quit");
        Assert.Contains("Bob died with nobody watching; no revive this time (0% chance)", log);
        Assert.DoesNotContain("enemy #", log);
    }

    [Fact]
    public void Attack()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Brain", "Aggression", "1"), ("Brain", "AloneAttackSeconds", "0"));
        // The coroner option adds the [Coroner] death lines read below; Bob runs off again so the
        // Masked copies him.
        var log = World.Play(root, new[] { "--players", "Alice,Bob", "--with", "coroner" },
            "land", "run Bob -100 0", "wait 16", "spawn 0 20", "wait 40", "state", "quit");
        // Ambush, attack and death must log in that order, and the cause of death names Bob, whose
        // copy killed her.
        World.InOrder(log, "Bob's Masked ambushes Alice", "Bob's Masked attacks Alice", "[Coroner] Alice died: ");
        Assert.Contains("Bob", Regex.Match(log, @"\[Coroner\] Alice died: (.*)").Groups[1].Value);
        Assert.Contains("Bob's Masked killed Alice; nobody saw it", log);
        Assert.Contains("player Alice at (-3.0, 0.0, -1.0) in the ship, holds nothing, dead", log);
    }

    [Fact]
    public void HitMakesItAttack()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Brain", "Aggression", "0"));
        // a hit with a sign first: the copy backs off from Bob for 8 s instead of fighting
        var log = World.Play(root, "land", "run Carol -100 0", "walk Alice -10 10", "item Stop sign -1.5 -1", "grab Bob", "wait 16", "face Bob -10 10",
            "spawn 0 20", "wait 10", "hit Bob", "wait 1",
            (Action)(() => Assert.Equal((PlayerMimics.MimicBrain.Behaviour.Flee, World.Player("Bob")), (PlayerMimics.MimicBrain.All[0].Current, PlayerMimics.MimicBrain.All[0].Target))),
            "wait 12", "hit Alice", "wait 10", "state", "quit");
        Assert.Contains("Bob picks up the Stop sign and holds it", log);
        Assert.Contains("Masked #0 now copies Carol", log);
        // Alice's hit must count as her finding it out before the copy attacks her.
        World.InOrder(log, "Carol's Masked: Alice found it out (hit you)", "Carol's Masked attacks Alice (they know)");
        // Bob saw the kill: the cover is blown
        Assert.Contains("Carol's Masked killed Alice; seen by Bob", log);
    }

    [Fact]
    public void HazardsMissed()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // Following Alice to (30, 10) along z 10 takes the copy over the mine at (-5, 10) and then
        // the web.
        World.Set(root, ("Brain", "UseLlm", "false"), ("Brain", "HazardMistakes", "1"), ("Debug", "ForceBehaviour", "follow"), ("Debug", "NoAttack", "true"));
        SandSpiderAI spider = null;
        // The spider comes before the Masked, so the Masked is Enemy(1); sending the spider and
        // its destination to (-150, 0, -150) leaves only its web on the route.
        var log = World.Play(root, new[] { "--players", "Alice" }, "land", "walk Alice 30 10", "wait 10", "mine -5 10", "monster SandSpiderAI 2 8",
            // the spider has gone off, leaving its web across the way (x 5, z 8 to 12)
            (Action)(() => { spider = (SandSpiderAI)Enemy(0); spider.transform.position = spider.destination = new Vector3(-150, 0, -150); }),
            "spawn -10 10", "wait 30",
            (Action)(() =>
            {
                // The mine exploded, the first web trap is gone, and the Masked is past x 6,
                // beyond the web at x 5.
                Assert.True(UnityEngine.Object.FindObjectOfType<Landmine>().hasExploded);
                Assert.Null(spider.webTraps[0]);
                Assert.True(Enemy(1).transform.position.x > 6);
            }), "quit");
        Assert.Contains("Alice's Masked set off a mine", log);
    }

    [Fact]
    public void MineNoticed()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Brain", "HazardMistakes", "0"), ("Debug", "ForceBehaviour", "follow"), ("Debug", "NoAttack", "true"));
        // Same route with HazardMistakes 0 and no spider: the mine must stay intact while the
        // Masked still gets past x 6.
        var log = World.Play(root, new[] { "--players", "Alice" }, "land", "walk Alice 30 10", "wait 10", "mine -5 10", "spawn -10 10", "wait 30",
            (Action)(() =>
            {
                Assert.False(UnityEngine.Object.FindObjectOfType<Landmine>().hasExploded);
                Assert.True(Enemy(0).transform.position.x > 6);
            }), "quit");
        Assert.DoesNotContain("set off a mine", log);
    }

    [Fact]
    public void Monsters()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "UseLlm", "false"), ("Debug", "NoAttack", "true"));
        var thumper = new Vector3(5, 0, 8);
        Vector3 mimic = default;
        // The copy's spot is saved 5 s in; 1 s after the thumper appears at (5, 8) it must be over
        // 1 m nearer that spot than at its start, and 5 s later the copy over 5 m farther from the
        // thumper's start.
        var log = World.Play(root, "land", "spawn 0 10", "wait 5", (Action)(() => mimic = Enemy(0).transform.position), "monster CrawlerAI 5 8", "wait 1",
            (Action)(() => Assert.True(Flat(Enemy(1).transform.position, mimic) < Flat(thumper, mimic) - 1)),
            "wait 5",
            (Action)(() => Assert.True(Flat(Enemy(0).transform.position, thumper) > Flat(mimic, thumper) + 5)), "quit");
        Assert.Matches(@"CrawlerAI goes for \w+'s Masked", log);
        Assert.Matches(@"\w+'s Masked: Run from thumper", log);
    }
}
