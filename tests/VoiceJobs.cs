// Jobs 2-5, 8 and 9 of shared/JOBS.md (session, consent, voice upload, hearing, speaking, random clips) through the example host.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PlayerMimics;
using UnityEngine;
using Xunit;

namespace Tests;

public class VoiceJobs
{
    /// <summary>
    /// Keeps the order of RoundManager's SpawnedEnemies, so index 0 is the first Masked in that
    /// list; the tests that index it spawn one or two with F8.
    /// </summary>
    static MaskedPlayerEnemy[] Masked() => RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().ToArray();

    /// <summary>
    /// Returns a check instead of running it, so it can sit among Play's steps and read the config
    /// file at that moment. Each line only has to appear as a substring, so its section and
    /// position don't matter.
    /// </summary>
    static Action Saved(string root, params string[] lines) => () =>
    {
        var cfg = File.ReadAllText(World.ConfigPath(root));
        foreach (var line in lines) Assert.Contains(line, cfg);
    };

    // A Masked copying Alice (who allowed her voice) in front of her; it answers her in solo mode.
    static void Mimicked(string root) => World.Set(root, ("Debug", "SoloMode", "true"), ("Debug", "SpawnMaskedKey", "F8"),
        ("Debug", "ForceBehaviour", "stare"), ("Debug", "NoAttack", "true"), ("Brain", "SmallTalkSeconds", "1000"));

    [Fact]
    public void Session()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        using var ai = new World.AiServer(root);
        // Trace: one second in, the host must already know the server is online. The first round
        // lands and leaves while the server is up. Six seconds later the server is disposed, so
        // the second landing posts its round with nothing listening. The using declaration
        // disposes it again when the test ends.
        var log = World.Play(root, "wait 1", (Action)(() => Assert.True(ModNetwork.HostStatusKnown && ModNetwork.HostAiOnline)),
            "land", "wait 1", "leave", "wait 6", (Action)ai.Dispose, "land", "wait 11", "quit");
        // The round posted while the server is gone fails; posted ones while it is up don't.
        World.InOrder(log, "AI server is online", "Round started on 41 Experimentation", "Round ended",
            "Round started", "/round failed", "AI server is offline");
        // Exactly one failure: the first round's start and end posts succeeded, so only the post
        // made while the server was down may fail.
        Assert.Single(Regex.Matches(log, "/round failed"));
    }

    [Fact]
    public void ConsentPopup()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        // An Allow given before the host saved audio.
        World.Set(root, ("Debug", "SaveAudioToDisk", "true"), ("Voice", "VoiceCloningConsent", "Allow"),
            ("Voice", "ConsentIncludesReplay", "true"), ("Voice", "ResetConsentKey", "F9"));
        // Allow is saved together with the replay flag. F9 resets consent to Unset, and the popup
        // with both buttons must come back. Deny is then saved too, and the last screen dump must
        // be empty.
        var log = World.Play(root, "wait 1", "screen", "click Allow", "wait 1",
            Saved(root, "VoiceCloningConsent = Allow", "ConsentIncludedSaving = true"),
            "press F9", "wait 1", "screen", Saved(root, "VoiceCloningConsent = Unset"),
            "click Deny", "wait 1", "screen", Saved(root, "VoiceCloningConsent = Deny"), "quit");
        World.InOrder(log, "the host saves what you say to disk", "[screen] Allow", "[screen] Deny", "consent from Alice: allowed",
            "[screen] Allow", "[screen] Deny", "consent from Alice: denied", "[screen] (nothing)");
    }

    [Fact]
    public void VoiceUpload()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "SaveAudioToDisk", "true"), ("Voice", "ResetConsentKey", "F9"));
        // Recordings go into a folder per player. The folder must not exist after the take made
        // under Deny.
        var dir = Path.Combine(root, "BepInEx", "PlayerMimics", "audio", "Alice");
        // The first two seconds of speech follow Deny, so nothing may be written. Only the second
        // take, after F9 and Allow, may produce a file.
        World.Play(root, "wait 1", "click Deny", "wait 1", "say 2", "wait 3",
            (Action)(() => Assert.False(Directory.Exists(dir))),
            "press F9", "wait 1", "click Allow", "wait 1", "say 2", "wait 3", "quit");
        var wav = File.ReadAllBytes(Assert.Single(Directory.GetFiles(dir, "*.wav")));
        // In the canonical 44-byte WAV header, bytes 24 to 27 hold the sample rate and bytes 40 to
        // 43 hold the data size.
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        // 2 s × 16000 samples/s × 2 bytes = 64000 bytes, which is two seconds of 16-bit mono.
        Assert.Equal(2 * 16000 * 2, BitConverter.ToInt32(wav, 40));
    }

    [Fact]
    public void Hearing()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        using var ai = new World.AiServer(root);
        Mimicked(root);
        MaskedPlayerEnemy near = null, far = null;
        // F8 twice spawns two Masked copying Alice. The check runs 1.9 s into the 2 s of speech,
        // so both are moved before the words end.
        var log = World.Play(root, "wait 1", "click Allow", "land", "press F8", "wait 1", "press F8", "wait 2", "say 2", "wait 1.9",
            (Action)(() =>
            {
                // Both within earshot as the words end; the later one is closer.
                (far, near) = (Masked()[0], Masked()[1]);
                var alice = StartOfRound.Instance.allPlayerScripts[0].transform.position;
                // 10 units from Alice along z, against the near one's 2 units along x.
                far.agent.Warp(alice + new Vector3(0, 0, 10));
                near.agent.Warp(alice + new Vector3(2, 0, 0));
            }),
            "wait 8", "quit");
        // Both heard her, but only one reply may play. The near Masked gets the MimicVoice
        // component and the far one never does.
        Assert.Single(Regex.Matches(log, @"\[speaker\] Alice's Masked voice: plays"));
        Assert.NotNull(near.GetComponent<MimicVoice>());
        Assert.Null(far.GetComponent<MimicVoice>());
    }

    [Fact]
    public void Speaking()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        using var ai = new World.AiServer(root);
        Mimicked(root);
        World.Set(root, ("Voice", "MimicVoiceVolume", "0.5"));
        var heard = 0;
        // 30 polls 0.25 s apart cover 7.5 s. Each poll counts one hit if the first Masked is
        // speaking, and checks that its voice source uses the configured 0.5 volume. The same
        // array is spliced in for both lines.
        var listen = Enumerable.Range(0, 30).SelectMany(_ => new object[] { "wait 0.25", (Action)(() =>
        {
            var voice = Masked()[0].GetComponent<MimicVoice>();
            if (voice == null || !voice.Speaking) return;
            heard++;
            Assert.Equal(0.5f, voice.transform.Find("Alice's Masked voice").GetComponent<AudioSource>().volume);
        }) }).ToArray();
        var log = World.Play(root, new object[] { "wait 1", "click Allow", "land", "press F8", "wait 2", "say 2" }.Concat(listen)
            .Append((Action)(() =>
            {
                // 4 to 20 polls means 1 to 5 s of speech was caught, and the line must have
                // finished by the end.
                Assert.InRange(heard, 4, 20);
                Assert.False(Masked()[0].GetComponent<MimicVoice>().Speaking);
                // Switching StreamLines off at runtime makes the second line be generated whole
                // before it plays, which the log checks below rely on.
                Cfg.StreamLines.Value = false;
                heard = 0;
            }))
            .Append("say 2").Concat(listen).Append((Action)(() => Assert.InRange(heard, 4, 20))).Append("quit").ToArray());
        // The first line starts with part of it made; the second is made whole first.
        World.InOrder(log, "plays MimicLine0", "(streaming at", "plays MimicLine1");
        var whole = Regex.Match(log, @"plays MimicLine1 \((\d+\.\d+) s\)");
        // The invariant culture makes the period parse as a decimal point whatever the machine's
        // locale.
        Assert.InRange(double.Parse(whole.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.5, 8);
        // Searching only from the second line's match means no streaming note may follow once that
        // line has started.
        Assert.DoesNotContain("(streaming at", log[whole.Index..]);
    }

    [Fact]
    public void RandomClips()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("Debug", "SpawnMaskedKey", "F8"),
            ("Debug", "ForceBehaviour", "stare"), ("Debug", "NoAttack", "true"), ("Voice", "RandomClipSeconds", "5"));
        // No AI server and no solo mode here, so the Masked can't answer. After 20 s it must still
        // have no MimicVoice, yet within another 40 s it must replay Alice's recording.
        var log = World.Play(root, "wait 1", "click Allow", "land", "wait 1", "say 2", "wait 3", "press F8", "wait 20",
            (Action)(() => Assert.Null(Masked()[0].GetComponent<MimicVoice>())), "wait 40", "quit");
        // The 2.00 s length matches the two-second take Alice made before the spawn.
        Assert.Matches(@"\[speaker\] Alice's Masked voice: plays MimicLine\d+ \(2\.00 s\)", log);
    }
}
