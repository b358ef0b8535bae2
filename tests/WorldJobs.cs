// Jobs 14-19 of shared/JOBS.md (items and doors, habits, entrance warning, debug, emote plug-ins, ship) through the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using PlayerMimics;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>
/// Each test writes settings under a new root, runs the host through World.Play with string
/// commands and Action checks, and asserts on the returned log.
/// </summary>
public class WorldJobs
{
    // Beside the AI server stand-in, prompts logged, attacks off.
    static string WithAi(string root, string[] args, params object[] steps)
    {
        // The server lives only for this Play call. The settings are written before Play so the
        // host reads them at start.
        using var ai = new World.AiServer(root);
        World.Set(root, ("Debug", "LogPrompts", "true"), ("Debug", "NoAttack", "true"));
        return World.Play(root, args, steps);
    }

    /// <summary>
    /// With the LLM off and one behaviour forced, the Masked acts the same way on every decision.
    /// </summary>
    static void Scripted(string root, string behaviour) =>
        World.Set(root, ("Brain", "UseLlm", "false"), ("Debug", "ForceBehaviour", behaviour), ("Debug", "NoAttack", "true"));

    /// <summary>
    /// Repeat(2, a, b) gives a, b, a, b. The same Action objects recur, so each one runs once per
    /// copy.
    /// </summary>
    static object[] Repeat(int n, params object[] steps) => Enumerable.Repeat(steps, n).SelectMany(s => s).ToArray();

    /// <summary>
    /// Flattens one level: Seq("land", Repeat(2, "x")) gives land, x, x, while plain steps are kept
    /// as they are.
    /// </summary>
    static object[] Seq(params object[] steps) => steps.SelectMany(s => s as object[] ?? new[] { s }).ToArray();

    [Fact]
    public void ItemsAndDoors()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        Scripted(root, "follow");
        var log = World.Play(root, new[] { "--players", "Alice,Bob" },
            "land", "door Alice", "door Bob", "spawn", "wait 30", "state", "hit Bob", "hit Bob", "hit Bob", "hit Bob", "wait 2", "state", "quit");
        // Followed them in through the door with its starting scrap; killed, it leaves the scrap on the floor inside.
        Assert.Matches(@"enemy #0 Masked at \(\S+ -200\.0, \S+ inside, copies \w+, holds [\w ]+, alive", log);
        // After the hits the enemy line must read dead and holding nothing, followed directly by
        // an item line at the same -200.0 coordinate.
        Assert.Matches(@"holds nothing, dead\s+\[host\] item [\w ]+ \(\$\d+\) at \(\S+ -200\.0, ", log);
    }

    [Fact]
    public void ScrapToShip()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // Without starting scrap, the Flask placed later is the only thing it can carry to the
        // ship.
        World.Set(root, ("Brain", "DecisionInterval", "4"), ("Brain", "SpawnWithScrap", "false"));
        // the players face the ship, so they don't watch the copy until they're onto it
        var log = WithAi(root, new[] { "--players", "Alice,Bob" },
            Seq("land", "walk Alice 0 30", "walk Bob 1 30", "wait 10", "face Alice 0 0", "face Bob 0 0", "spawn", "item Flask 2 33", Repeat(60, "wait 5", "state"), "quit"));
        Assert.Matches(@"You picked up the Flask \(\$\d+", log);
        Assert.Matches(@"item Flask \(\$\d+\) at .* in the ship", log);
    }

    [Fact]
    public void GrabInPassing()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        Scripted(root, "wander");
        World.Set(root, ("Brain", "SpawnWithScrap", "false"));
        // The players walk off to 25 and wait, then three items are dropped around the spawn for
        // the wandering Masked to pass.
        var log = World.Play(root, new[] { "--players", "Alice,Bob" }, "land", "walk Alice 0 25", "walk Bob 1 25", "wait 25", "spawn",
            "item Flask 3 30", "item Toy cube -3 30", "item Airhorn 0 32", "wait 30", "state", "quit");
        Assert.Matches(@"grabs the [\w ]+ in passing", log);
        Assert.Matches(@"enemy #0 Masked .*, holds (Flask|Toy cube|Airhorn)", log);
    }

    [Fact]
    public void Habits()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        Scripted(root, "follow");
        var crouched = 0;
        // Each look adds the number of live disguises crouching at that moment, so the total
        // counts crouched looks, not distinct copies.
        var look = (Action)(() => crouched += MimicDisguise.All.Count(d => d != null && d.State.Crouching));
        // Both crouch wherever they go, then stand up before the Masked comes: only its habits can crouch it.
        World.Play(root, new[] { "--players", "Alice,Bob" }, Seq("land", "crouch Alice", "crouch Bob",
            Repeat(2, "walk Alice 0 20", "walk Bob 2 20", "wait 9", "walk Alice 0 0", "walk Bob 2 0", "wait 9"),
            "crouch Alice", "crouch Bob", "walk Alice 5 10", "walk Bob -5 10", "spawn 0 20", Repeat(60, "wait 1", look), "quit"));
        // More than 5 of the 60 looks must find it crouching.
        Assert.True(crouched > 5, $"crouched in {crouched} of 60 looks");
    }

    [Fact]
    public void EntranceWarning()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        Scripted(root, "stare");
        var tips = new List<string>();
        var tip = (Action)(() =>
        {
            // Single throws unless exactly one building entrance has id 0.
            var door = Object.FindObjectsOfType<EntranceTeleport>().Single(d => d.isEntranceToBuilding && d.entranceId == 0);
            // The Masked must stand within 7.7 units of that door's inside entrance point.
            Assert.True(Vector3.Distance(Object.FindObjectOfType<MaskedPlayerEnemy>().transform.position, door.exitScript.entrancePoint.position) < 7.7f);
            tips.Add(door.triggerScript.hoverTip);
        });
        // Five tips are read while only the Masked is near. Then a Crawler is spawned at 3, 53 and
        // one more tip is read.
        World.Play(root, Seq("land", "door Alice", "spawn 0 53", "wait 2", Repeat(5, "wait 1", tip), "monster CrawlerAI 3 53", "wait 2", tip, "quit"));
        // The Masked alone must leave the ordinary tip. Only the Crawler brings up the warning.
        Assert.Equal(Enumerable.Repeat("Enter: [LMB]", 5).Append("[Near activity detected!]"), tips);
    }

    [Fact]
    public void Debug()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "SpawnMaskedKey", "F8"), ("Debug", "SpawnCopies", "Carol"), ("Debug", "ShowBrainOverlay", "true"), ("Debug", "RevealMasked", "true"));
        // The first F8 comes before landing and is refused. The second, after landing, spawns the
        // configured copy of Carol.
        var log = World.Play(root, "press F8", "wait 1", "land", "press F8", "wait 3", "screen", "quit");
        Assert.Contains("Spawn key: land on a moon first", log);
        Assert.Contains("Spawned a Masked copying Carol", log);
        Assert.Contains("[screen] <b>MASKED (Carol)</b>", log);
        Assert.Contains("[screen] Carol | blend_in", log);
    }

    [Fact]
    public void EmotePlugins()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "DecisionInterval", "1"));
        var shown = new HashSet<int>();
        // Collects every emoteNumber any Masked's animator shows, polled once a second for 120 s.
        var look = (Action)(() => shown.UnionWith(Object.FindObjectsOfType<MaskedPlayerEnemy>().Select(m => m.creatureAnimator.GetInteger("emoteNumber"))));
        var log = WithAi(root, new[] { "--with", "toomanyemotes,betteremotes" }, Seq("land", "spawn", Repeat(120, "wait 1", look), "quit"));
        Assert.Contains("TooManyEmotes support on (6 emotes)", log);
        Assert.Contains("player animations on (BetterEmotes", log);
        Assert.Contains("\"prisyadka\"", log);
        Assert.Contains("\"macarena\"", log);
        // Its 7th answer picks the 7th emote offered, BetterEmotes' twerk (7), and the body plays it.
        Assert.Contains("\"emote\":\"twerk\"", log);
        Assert.Contains(7, shown);
    }

    [Fact]
    public void TooManyEmotesOnly()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Brain", "DecisionInterval", "1"));
        var log = WithAi(root, new[] { "--with", "toomanyemotes" }, Seq("land", "spawn", Repeat(120, "wait 1"), "quit"));
        // The base game's two, then TooManyEmotes' own; its 7th answer picks one of those, played on its controller.
        Assert.Contains("\"emotes\":[\"dance\",\"point\",\"", log);
        Assert.DoesNotContain("prisyadka", log);
        // Takes the first emote the AI named. Underscores become spaces and the match ignores
        // case, to fit the performs line.
        var told = System.Text.RegularExpressions.Regex.Match(log, "\"emote\":\"(\\w+)\"").Groups[1].Value;
        Assert.Matches(@"(?i)\[emotes\] Masked #0 performs " + told.Replace('_', ' '), log);
    }

    [Fact]
    public void Ship()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // Alice walks to 12 and the Masked spawns at 14, beside her near the ship. The ship leaves
        // after 10 s with it outside.
        var log = WithAi(root, Array.Empty<string>(), "land", "walk Alice 0 12", "spawn 0 14", "wait 10", "leave", "wait 3", "quit");
        Assert.Contains("\"situation\":\"you are outside, right next to the ship; ", log);
        Assert.Contains("0s ago: The ship is leaving!", log);
        Assert.Contains("The ship is taking off and the doors are shut with you outside! ", log);
        Assert.Contains("\"why\":\"the ship is leaving without you: beg them to open the door", log);
    }
}
