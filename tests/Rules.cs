// The rules, branches and error paths the jobs rest on, called on the plug-in's internals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Coroner;
using GameNetcodeStuff;
using PlayerMimics;
using UnityEngine;
using Xunit;
using Situation = PlayerMimics.HabitRecorder.Situation;

namespace Tests;

/// <summary>
/// Tests call the plug-in's codecs, clip store, inventory and context text directly, and play short
/// rounds only where live players or timing are needed.
/// </summary>
public class Rules
{
    // Stands a player outside at X Z, facing yaw degrees (0 is +z).
    static Action Put(string name, float x, float z, float yaw = 0) => () =>
    {
        var p = World.Player(name);
        p.transform.position = new Vector3(x, 0, z);
        p.transform.rotation = Quaternion.Euler(0, yaw, 0);
        p.isInHangarShipRoom = false;
    };

    static float[] Same(int n, float v = 0.1f) => Enumerable.Repeat(v, n).ToArray();

    [Fact]
    public void MuLaw()
    {
        if (Fresh.Elsewhere()) return;
        // Round-trips about 2001 values from -1 to 1; the error may reach a sixteenth of the value
        // plus 0.0005, e.g. up to 0.03175 at 0.5, so small values stay nearly exact.
        for (var x = -1f; x <= 1f; x += 0.001f)
        {
            var back = AudioCodec.MuLawDecode(AudioCodec.MuLawEncode(new[] { x }))[0];
            Assert.True(Math.Abs(back - x) <= Math.Abs(x) / 16 + 0.0005f, $"{x} came back {back}");
        }
        Assert.Equal(0f, AudioCodec.MuLawDecode(AudioCodec.MuLawEncode(new[] { 0f }))[0]);
        // Out-of-range input clips: 3 and -7 encode exactly like 1 and -1.
        Assert.Equal(AudioCodec.MuLawEncode(new[] { 1f, -1f }), AudioCodec.MuLawEncode(new[] { 3f, -7f }));
        Assert.InRange(AudioCodec.MuLawDecode(AudioCodec.MuLawEncode(new[] { 1f }))[0], 0.97f, 1f);
    }

    [Fact]
    public void Resample()
    {
        if (Fresh.Elsewhere()) return;
        Assert.Equal(16000, AudioCodec.Resample(new float[48000], 48000, 16000).Length);
        Assert.Equal(200, AudioCodec.Resample(new float[100], 8000, 16000).Length);
        var same = new float[10];
        Assert.Same(same, AudioCodec.Resample(same, 16000, 16000));
        // Going from 1 to 2 per second, {0, 1} becomes 0, the midpoint 0.5, 1, and the last sample
        // repeated, since nothing follows it to blend with.
        Assert.Equal(new[] { 0f, 0.5f, 1f, 1f }, AudioCodec.Resample(new[] { 0f, 1f }, 1, 2));
    }

    [Fact]
    public void Pcm16AndWav()
    {
        if (Fresh.Elsewhere()) return;
        var samples = new[] { -1f, -0.5f, 0f, 0.25f, 1f };
        var back = AudioCodec.FromPcm16Base64(AudioCodec.ToPcm16Base64(samples));
        Assert.Equal(samples.Length, back.Length);
        for (var i = 0; i < samples.Length; i++) Assert.Equal(samples[i], back[i], 0.0001f);
        Assert.Equal(AudioCodec.ToPcm16Base64(new[] { 1f, -1f }), AudioCodec.ToPcm16Base64(new[] { 2f, -2f }));
        // Bytes 00 40 are little-endian 16384, which decodes to 16384 / 32768 = 0.5; the odd third
        // byte makes no sample.
        Assert.Equal(new[] { 0.5f }, AudioCodec.FromPcm16Base64(Convert.ToBase64String(new byte[] { 0x00, 0x40, 0x7F })));

        var path = Path.Combine(World.Root(), "a", "b.wav");
        AudioCodec.WriteWav(path, new[] { 0.5f, -2f, 0f }, 22050);
        using var r = new BinaryReader(File.OpenRead(path));
        string Tag() => Encoding.ASCII.GetString(r.ReadBytes(4));
        Assert.Equal("RIFF", Tag());
        Assert.Equal(36 + 6, r.ReadInt32());
        Assert.Equal("WAVEfmt ", Tag() + Tag());
        // fmt chunk: size 16, PCM 1, one channel, 22050 Hz, byte rate 22050 × 2 = 44100, block
        // align 2, 16 bits.
        Assert.Equal((16, 1, 1, 22050, 44100, 2, 16), (r.ReadInt32(), r.ReadInt16(), r.ReadInt16(), r.ReadInt32(), r.ReadInt32(), r.ReadInt16(), r.ReadInt16()));
        Assert.Equal(("data", 6), (Tag(), r.ReadInt32()));
        // 0.5 × 32767 is stored as 16383 and -2 clamps to -32767, not -32768; encoding scales by
        // 32767 while decoding divides by 32768.
        Assert.Equal((16383, -32767, 0), (r.ReadInt16(), r.ReadInt16(), r.ReadInt16()));
        Assert.Equal(44 + 6, r.BaseStream.Length);
    }

    [Fact]
    public void Chunks()
    {
        if (Fresh.Elsewhere()) return;
        // 8001 bytes split into 4000-byte pieces give 4000, 4000 and 1, and joining them restores
        // the input.
        var data = Enumerable.Range(0, 8001).Select(i => (byte)i).ToArray();
        var chunks = AudioCodec.Chunk(data);
        Assert.Equal(new[] { 4000, 4000, 1 }, chunks.Select(c => c.Length));
        Assert.Equal(data, chunks.SelectMany(c => c));
        Assert.Equal(new[] { 0 }, AudioCodec.Chunk(Array.Empty<byte>()).Select(c => c.Length));
        Assert.Single(AudioCodec.Chunk(new byte[4000]));

        // Expects three chunks; Add returns true only when the last missing index arrives. Indices
        // -1 and 3 are refused, and a second index 2 is ignored, as Join keeps 5, 6 rather than 7.
        var join = new ChunkAssembly(3, 0);
        Assert.False(join.Add(-1, new byte[] { 9 }));
        Assert.False(join.Add(3, new byte[] { 9 }));
        Assert.False(join.Add(2, new byte[] { 5, 6 }));
        Assert.False(join.Add(2, new byte[] { 7 }));
        Assert.False(join.Add(0, new byte[] { 1, 2 }));
        Assert.True(join.Add(1, new byte[] { 3, 4 }));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, join.Join());
    }

    [Fact]
    public void Clips()
    {
        if (Fresh.Elsewhere()) return;
        World.Play(World.Root(),
            (Action)(() =>
            {
                // The 48 kHz clip is stored at 16 kHz, 16000 samples as Pick shows; 16 kHz clips
                // are kept from 9600 samples (0.6 s) to 128000 (8 s), and 9599 or 128001 are
                // dropped.
                MimicClips.Add("a", Same(48000), 48000);
                MimicClips.Add("short", Same(9599), 16000);
                MimicClips.Add("long", Same(128001), 16000);
                MimicClips.Add("min", Same(9600), 16000);
                MimicClips.Add("max", Same(128000), 16000);
                MimicClips.Add("gone", Same(16000), 16000);
                MimicClips.Add("many", Same(16000, 0.9f), 16000);
                for (var i = 0; i < 30; i++) MimicClips.Add("many", Same(16000), 16000);
                // A new clip cannot be picked at once or after 29 s but can after 31, so a fresh
                // clip is held back for a time between those two.
                Assert.Null(MimicClips.Pick("a"));
            }),
            "wait 29", (Action)(() => Assert.Null(MimicClips.Pick("a"))),
            "wait 2", (Action)(() =>
            {
                Assert.Equal(16000, MimicClips.Pick("a")!.Length);
                // Right after a pick, "a" gives null, still null 89 s later and a clip again 91 s
                // later.
                Assert.Null(MimicClips.Pick("a"));
                Assert.Null(MimicClips.Pick("short"));
                Assert.Null(MimicClips.Pick("long"));
                Assert.NotNull(MimicClips.Pick("min"));
                Assert.NotNull(MimicClips.Pick("max"));
                MimicClips.Forget("gone");
                Assert.Null(MimicClips.Pick("gone"));
                // The oldest of 31 (0.9) was dropped; the 30 kept each play once.
                for (var i = 0; i < 30; i++) Assert.Equal(0.1f, MimicClips.Pick("many")![0]);
                Assert.Null(MimicClips.Pick("many"));
            }),
            "wait 89", (Action)(() => Assert.Null(MimicClips.Pick("a"))),
            "wait 2", (Action)(() => Assert.NotNull(MimicClips.Pick("a"))),
            "quit");
    }

    [Fact]
    public void VoiceChunks()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "SaveAudioToDisk", "true"), ("Brain", "UseLlm", "false"));
        var dir = Path.Combine(root, "BepInEx", "PlayerMimics", "audio", "Bo_b_1");
        var files = 0;
        // Sends one 800-byte chunk as player 1, sleeps 2 ms before counting, and reports whether
        // the .wav count grew since the last call; files keeps the count between calls.
        bool Saved(int utterance, int index, int count, int rate = 16000)
        {
            HostServices.Instance.ReceiveVoiceChunk(1, utterance, index, count, rate, new byte[800]);
            Thread.Sleep(2);
            var now = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.wav").Length : 0;
            var grew = now > files;
            files = now;
            return grew;
        }
        World.Play(root, new[] { "--players", "Alice,Bo b.1,Carol" }, "wait 1",
            (Action)(() =>
            {
                // Nothing saves before consent; counts 0 and 201 and rates 7999 and 48001 are
                // refused, while rates 8000 and 48000 both save.
                Assert.False(Saved(1, 0, 1));
                HostServices.Instance.SetConsent(1, true);
                Assert.False(Saved(2, 0, 0));
                Assert.False(Saved(3, 0, 201));
                Assert.False(Saved(4, 0, 1, 7999));
                Assert.False(Saved(5, 0, 1, 48001));
                Assert.True(Saved(6, 0, 1, 8000));
                Assert.True(Saved(7, 0, 1, 48000));
                // Utterance 8: index 0 of 2 waits; index 1 with count 3 does not complete it; a
                // repeated index 0 does nothing; index 1 of 2 then completes and saves.
                Assert.False(Saved(8, 0, 2));
                Assert.False(Saved(8, 1, 3));
                Assert.False(Saved(8, 0, 2));
                Assert.True(Saved(8, 1, 2));
                Cfg.RandomClips.Value = false;
                Assert.False(Saved(9, 0, 1));
                Cfg.RandomClips.Value = true;
                // The second half of utterance 10 arrives 20 s later and still saves; utterance
                // 11's arrives 31 s later and does not, so a part-received utterance lapses
                // between 20 and 31 s.
                Assert.False(Saved(10, 0, 2));
            }),
            "wait 20", (Action)(() =>
            {
                Assert.True(Saved(10, 1, 2));
                Assert.False(Saved(11, 0, 2));
            }),
            "wait 31", (Action)(() => Assert.False(Saved(11, 1, 2))),
            "quit");
    }

    [Fact]
    public void ConsentWithdrawn()
    {
        if (Fresh.Elsewhere()) return;
        World.Play(World.Root(), "wait 1",
            (Action)(() =>
            {
                // Consent is set by number, 1 for Bob and 2 for Carol, as the checks show; the 31
                // s wait passes the hold on fresh clips seen in Clips.
                HostServices.Instance.SetConsent(1, true);
                HostServices.Instance.SetConsent(2, true);
                MimicClips.Add(HostServices.PlayerKey(World.Player("Bob")), Same(16000), 16000);
                MimicClips.Add(HostServices.PlayerKey(World.Player("Carol")), Same(16000), 16000);
                HostServices.Instance.SetConsent(1, false);
                HostServices.Instance.SetConsent(2, true);
                Assert.False(HostServices.Instance.HasConsent(World.Player("Bob")));
            }),
            "wait 31", (Action)(() =>
            {
                Assert.Null(MimicClips.Pick(HostServices.PlayerKey(World.Player("Bob"))));
                Assert.NotNull(MimicClips.Pick(HostServices.PlayerKey(World.Player("Carol"))));
            }),
            "quit");
    }

    [Fact]
    public void ReviveWitnessesAndChance()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "NoAttack", "true"), ("Brain", "UseLlm", "false"));
        // Gus dies before landing and Finn right after it, and neither gets a died line. Alice at
        // (100, 0) faces +z, so Bob 20 m ahead dies watched; Dave stands behind her, and she has
        // looked away for 3 s before he dies at a 0% chance.
        var log = World.Play(root, new[] { "--players", "Alice,Bob,Carol,Dave,Eve,Finn,Gus" },
            "wait 1", Put("Gus", 300, 0), "kill Gus",
            "land", "wait 1", "kill Finn",
            Put("Alice", 100, 0), Put("Bob", 100, 20), Put("Eve", 200, 0), Put("Carol", 200, 40), Put("Dave", 100, -20),
            "wait 1", "kill Bob", "kill Carol",
            "face Alice 100 -20", "wait 1", "face Alice 100 50", "wait 3",
            (Action)(() => Cfg.ReviveChancePercent.Value = 0), "kill Dave",
            (Action)(() =>
            {
                Cfg.ReviveChancePercent.Value = 100;
                // Chance is back at 100, yet with levelID 3 Eve's death gives no line at all.
                StartOfRound.Instance.currentLevel.levelID = 3;
            }),
            "kill Eve", "quit");
        Assert.DoesNotContain("Gus died", log);
        Assert.DoesNotContain("Finn died", log);
        Assert.Contains("Bob died while Alice watched; no revive", log);
        // 40 m is past WatchedRange 35.
        Assert.Contains("Carol died with nobody watching; reviving as a Masked in 8s", log);
        Assert.Contains("Dave died with nobody watching; no revive this time (0% chance)", log);
        Assert.DoesNotContain("Eve died", log);
    }

    [Fact]
    public void ChooseCopy()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "NoAttack", "true"), ("Brain", "UseLlm", "false"), ("Brain", "SpawnWithScrap", "false"));
        IEnumerable<MaskedPlayerEnemy> Living() => RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Where(m => !m.isEnemyDead);
        var copies = new List<string>();
        var steps = new List<object>
        {
            "wait 1", (Action)(() => HostServices.Instance.SetConsent(1, true)), "land",
            "spawn", "wait 1", "spawn", "wait 1", "spawn", "wait 1",
            (Action)(() =>
            {
                Assert.Equal(new[] { "Alice", "Bob", "Carol" }, Living().Select(m => m.mimickingPlayer.playerUsername).OrderBy(n => n));
                foreach (var m in Living().ToList()) m.isEnemyDead = true;
            }),
        };
        // 24 rounds of spawn, record and kill, so only one Masked lives at each pick; at 5 in 6
        // about 20 would copy Bob, and at least 14 leaves room for chance.
        for (var i = 0; i < 24; i++)
            steps.AddRange(new object[] { "spawn", "wait 1", (Action)(() =>
            {
                var m = Living().Single();
                copies.Add(m.mimickingPlayer.playerUsername);
                m.isEnemyDead = true;
            }) });
        steps.Add("quit");
        World.Play(root, steps.ToArray());
        // Bob alone consents: about 5 in 6 spawns copy him.
        Assert.True(copies.Count(c => c == "Bob") >= 14, string.Join(",", copies));
    }

    [Fact]
    public void Inventory()
    {
        if (Fresh.Elsewhere()) return;
        // A new inventory has five slots. A non-scrap tool goes to the Belt slot, while scrap,
        // two-handed or belt-barred items take hand slot 0 when all are empty.
        var inv = new GameObject("mimic").AddComponent<MimicInventory>();
        GrabbableObject Thing(string name, float weight = 1f, bool scrap = true, bool two = false, bool noBelt = false)
        {
            var g = new GameObject(name).AddComponent<GrabbableObject>();
            g.itemProperties = new Item { itemName = name, weight = weight, isScrap = scrap, twoHanded = two, disallowUtilitySlot = noBelt };
            return g;
        }
        var tool = Thing("Shovel", scrap: false);
        Assert.Equal(5, inv.Slots.Length);
        Assert.Equal(MimicInventory.Belt, inv.FreeSlotFor(tool));
        Assert.Equal(0, inv.FreeSlotFor(Thing("Flask")));
        Assert.Equal(0, inv.FreeSlotFor(Thing("Ladder", scrap: false, two: true)));
        Assert.Equal(0, inv.FreeSlotFor(Thing("Key", scrap: false, noBelt: true)));
        inv.Current = 2;
        Assert.Equal(2, inv.FreeSlotFor(Thing("Flask")));
        inv.Slots[2] = Thing("Cup", 1.19f);
        Assert.Equal(0, inv.FreeSlotFor(Thing("Flask")));

        inv.Slots[0] = Thing("Gold", 1.5f);
        // The totals fit 1 plus each item's weight above 1: Gold 1.5 and Cup 1.19 give 1 + 0.5 +
        // 0.19 = 1.69; with the Engine in it reads 10, and a lone 0.5 Feather below reads 1.
        Assert.Equal(1.69f, inv.CarryWeight, 0.001f);
        inv.Slots[1] = Thing("Engine", 10f);
        Assert.Equal(10f, inv.CarryWeight);
        inv.Slots[3] = Thing("Toy", 0.5f);
        // Slots 0 to 3 are all filled: the Flask is refused with the full-inventory reason, while
        // the Shovel still fits the Belt.
        Assert.False(inv.CanTake(Thing("Flask"), out var why));
        Assert.Equal("your inventory is full", why);
        Assert.True(inv.CanTake(tool, out _));
        // Pounds fits (weight − 1) × 105: 1.2 gives 21, 0.5 gives 0 rather than a negative, and
        // 150 gives 10500, that is 100 × 105.
        Assert.Equal((21, 0, 10500), (MimicInventory.Pounds(1.2f), MimicInventory.Pounds(0.5f), MimicInventory.Pounds(150f)));

        var light = new GameObject("other").AddComponent<MimicInventory>();
        light.Slots[1] = Thing("Feather", 0.5f);
        Assert.Equal(1f, light.CarryWeight);
        light.Slots[0] = Thing("Bell", two: true);
        // A two-handed Bell in slot 0 blocks even the Shovel, naming the Bell in the reason; with
        // Current moved to 2 a Flask can be taken.
        Assert.False(light.CanTake(tool, out why));
        Assert.Equal("your hands are full with the Bell", why);
        light.Current = 2;
        Assert.True(light.CanTake(Thing("Flask"), out _));
    }

    [Fact]
    public void Habits()
    {
        if (Fresh.Elsewhere()) return;
        HabitRecorder.Clip Pick(Situation s) => HabitRecorder.Pick(World.Player("Alice"), s);
        World.Play(World.Root(), "land", "wait 5",
            (Action)(() =>
            {
                // Five seconds after landing Alice has one or two clips, but none tagged Group
                // yet.
                Assert.InRange(HabitRecorder.ClipCount(World.Player("Alice")), 1, 2);
                Assert.Null(Pick(Situation.Group));
            }),
            "wait 10",
            (Action)(() =>
            {
                // A Group clip now exists: Inside | Loot with no exact match falls back to it, but
                // a request with Moving gets null even though Group matches the rest.
                Assert.Equal(Situation.Group, Pick(Situation.Group).Situation);
                Assert.Equal(Situation.Group, Pick(Situation.Inside | Situation.Loot).Situation);
                Assert.Null(Pick(Situation.Moving | Situation.Group));
            }),
            "door Alice", "wait 15",
            (Action)(() =>
            {
                // After going through the door both kinds exist: Inside | Group prefers the Inside
                // clip, Loot alone falls back to Group, and Moving still finds nothing.
                Assert.Equal(Situation.Inside, Pick(Situation.Inside).Situation);
                Assert.Equal(Situation.Group, Pick(Situation.Group).Situation);
                Assert.Equal(Situation.Inside, Pick(Situation.Inside | Situation.Group).Situation);
                Assert.Equal(Situation.Group, Pick(Situation.Loot).Situation);
                Assert.Null(Pick(Situation.Moving));
            }),
            "quit");
    }

    [Fact]
    public void Where()
    {
        if (Fresh.Elsewhere()) return;
        World.Play(World.Root(), "land",
            (Action)(() =>
            {
                // Position decides: the ship is at the origin, 10 m out is right next to it, (0,
                // 0, 30) is the main entrance, and underground the factory reads near the entrance
                // at (0, 55) but not at (30, 90).
                Assert.Equal("inside the ship", GameContext.Where(new Vector3(0, 0.5f, 0), false));
                Assert.Equal("outside, right next to the ship", GameContext.Where(new Vector3(10, 0, 0), false));
                Assert.Equal("outside, at the factory's main entrance", GameContext.Where(new Vector3(0, 0, 30), false));
                Assert.Equal("inside the factory, near the main entrance", GameContext.Where(new Vector3(0, -200, 55), true));
                Assert.Equal("inside the factory", GameContext.Where(new Vector3(30, -200, 90), true));
                // The distances fit rounding to 20 m: 64 and 65 read 60 (65 / 20 = 3.25), while 75
                // reads 80 (3.75).
                Assert.Equal("outside on the moon, 60 m from the ship", GameContext.Where(new Vector3(0, 0, -64), false));
                Assert.Equal("outside on the moon, 60 m from the ship", GameContext.Where(new Vector3(0, 0, -65), false));
                Assert.Equal("outside on the moon, 80 m from the ship", GameContext.Where(new Vector3(-75, 0, 0), false));
                World.Player("Alice").isInsideFactory = true;
                Assert.Equal("inside the ship", GameContext.Where(World.Player("Alice")));
            }),
            "quit");
    }

    [Fact]
    public void Clock()
    {
        if (Fresh.Elsewhere()) return;
        const string late = "it's late night, outside is very dangerous and the ship leaves at midnight";
        // Hours wrap at 24 and round down: 24.5 reads 12 AM, 4.99 reads 4 AM and 15.9 reads 3 PM;
        // 5 starts the day, 9 to 15.9 is midday, 18 is getting dark, and 21 is late night.
        Assert.Equal($"the time is 12 AM ({late})", GameContext.Clock(0));
        Assert.Equal($"the time is 12 AM ({late})", GameContext.Clock(24.5f));
        Assert.Equal($"the time is 4 AM ({late})", GameContext.Clock(4.99f));
        Assert.Equal("the time is 5 AM (the day just started)", GameContext.Clock(5));
        Assert.Equal("the time is 9 AM (midday)", GameContext.Clock(9));
        Assert.Equal("the time is 12 PM (midday)", GameContext.Clock(12));
        Assert.Equal("the time is 3 PM (midday)", GameContext.Clock(15.9f));
        Assert.Equal("the time is 6 PM (it's getting dark, people are heading back soon)", GameContext.Clock(18));
        Assert.Equal($"the time is 9 PM ({late})", GameContext.Clock(21));
    }

    [Fact]
    public void CoronerTags()
    {
        if (Fresh.Elsewhere()) return;
        var log = World.Play(World.Root(), new[] { "--with", "coroner" }, "wait 1",
            (Action)(() =>
            {
                // Names with ü and mixed case register too; the three tags are checked as a set,
                // not matched one to one with the names.
                CoronerBridge.RegisterFor("Bob");
                CoronerBridge.RegisterFor("Zoë");
                CoronerBridge.RegisterFor("abE");
                foreach (var hash in new[] { "ebcba174", "7907a397", "0047c01d" })
                    Assert.True(AdvancedCauseOfDeath.Registry.ContainsKey("DeathEnemyPlayerMimicAs" + hash), hash);
                // Carol is killed by Bob's copy, by a copy of Carol herself and by Zed, who was
                // never registered; the last must fall back to wording naming neither Zed nor the
                // internal key.
                CoronerBridge.ReportKill("Bob", World.Player("Carol"));
                CoronerBridge.ReportKill("Carol", World.Player("Carol"));
                CoronerBridge.ReportKill("Zed", World.Player("Carol"));
            }),
            "quit");
        // l[22..] drops the 22-character prefix "[Coroner] Carol died: ".
        var lines = log.Split('\n').Where(l => l.StartsWith("[Coroner] Carol died: ")).Select(l => l[22..].Trim()).ToArray();
        Assert.Equal(3, lines.Length);
        var self = new Regex("themselves|their own|replaced|familiar voice|from behind");
        Assert.Contains("Bob", lines[0]);
        Assert.Matches(self, lines[1]);
        Assert.DoesNotMatch(self, lines[2]);
        Assert.DoesNotContain("Zed", lines[2]);
        Assert.DoesNotContain("DeathEnemy", lines[2]);
    }

    [Fact]
    public void EmoteNames()
    {
        if (Fresh.Elsewhere()) return;
        // Simple is private and static, so it is reached by reflection; the cases show it
        // lowercases, keeps letters like ü and digits, joins runs of spaces and dashes into one
        // underscore, drops other signs and trims, so "?! -" ends empty.
        var simple = typeof(TooManyEmotesCompat).GetMethod("Simple", BindingFlags.NonPublic | BindingFlags.Static)!;
        string S(string name) => (string)simple.Invoke(null, new object[] { name })!;
        Assert.Equal("dab_left", S("Dab (Left)!"));
        Assert.Equal("sit_down", S("  SIT--down!! "));
        Assert.Equal("über_cool2", S("Über Cool2"));
        Assert.Equal("", S("?! -"));
    }
}
