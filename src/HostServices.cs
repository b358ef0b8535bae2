/*
 * Runs host-side services for the mimic feature: it probes an AI server, relays player speech to
 * it, plays its replies through Masked enemies, and revives dead players as Masked. Update returns
 * at once unless this instance is the server. Otherwise it schedules a health probe every 10 real
 * seconds, records player sightings every quarter second, samples habits and reacts to ship-phase
 * changes. Voice chunks from clients are reassembled, decoded and passed to Ingest, whose
 * transcribed text is routed to every MimicBrain. A death may lead to Revive, which calls
 * SpawnMasked and leaves a pendingCopies entry that SetupWhenReady consumes when that Masked
 * starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace PlayerMimics;

/// <summary>
/// On the host only. Talks to the AI server, collects voice uploads, sets up Masked and
/// decides when a dead player is revived.
/// </summary>
internal sealed class HostServices : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened component.
    /// </summary>
    internal static HostServices Instance { get; private set; }
    /// <summary>
    /// Changed only by CheckHealth's result and reset to false by OnSessionStart, so it lags the
    /// server by up to one probe interval.
    /// </summary>
    internal bool AiOnline { get; private set; }

    /// <summary>
    /// Keyed by network client id. A client with no entry counts as not consenting in HasConsent.
    /// </summary>
    readonly Dictionary<ulong, bool> consent = new();
    /// <summary>
    /// Partial utterances keyed by sender and utterance id, each holding the rate from its first
    /// chunk. Update drops any that are older than 30 real seconds.
    /// </summary>
    readonly Dictionary<(ulong sender, int utterance), (ChunkAssembly assembly, int rate)> uploads = new();
    /// <summary>
    /// Time.time at which a watcher last had line of sight to a living target, keyed by the two
    /// playerClientId values with the target first.
    /// </summary>
    readonly Dictionary<(int deadClient, int watcher), float> lastSeen = new();
    /// <summary>
    /// Written by SpawnMasked under the new NetworkObjectId and removed by SetupWhenReady when that
    /// Masked is set up.
    /// </summary>
    readonly Dictionary<ulong, (int copyClient, bool revived, PlayerControllerB[] witnesses)> pendingCopies = new();
    /// <summary>
    /// Filled from pendingCopies only when there were witnesses. TakeWitnesses reads each entry
    /// once and removes it.
    /// </summary>
    readonly Dictionary<ulong, PlayerControllerB[]> reviveWitnesses = new();
    /// <summary>
    /// Time.time at which setup began. SettingUp treats an entry as active for only 5 seconds.
    /// </summary>
    readonly Dictionary<MaskedPlayerEnemy, float> settingUp = new();
    /// <summary>
    /// Masked given no player to copy. Destroyed entries are pruned whenever a new one is added.
    /// </summary>
    readonly HashSet<MaskedPlayerEnemy> leftVanilla = new();

    /// <summary>
    /// The health check runs on real time, so it keeps going while the game is paused or slowed.
    /// Sighting checks run on game time.
    /// </summary>
    float nextHealthCheck, nextSightCheck;
    /// <summary>
    /// Null means no phase has been seen yet this session, which Update uses to tell a round
    /// boundary apart from the first frame.
    /// </summary>
    bool? wasInShipPhase;
    /// <summary>
    /// Gives each spoken line a new id. It is never reset, so ids stay unique across sessions.
    /// </summary>
    int nextLineId;

    /// <summary>
    /// Cache for MaskedType.
    /// </summary>
    EnemyType maskedType;

    internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    void Awake() => Instance = this;

    /// <summary>
    /// Setting nextHealthCheck to 0 makes the next Update probe the server at once. Setting
    /// wasInShipPhase to null makes the first phase seen count as the initial state.
    /// </summary>
    internal void OnSessionStart()
    {
        consent.Clear();
        uploads.Clear();
        lastSeen.Clear();
        pendingCopies.Clear();
        reviveWitnesses.Clear();
        AiOnline = false;
        nextHealthCheck = 0;
        wasInShipPhase = null;
        HabitRecorder.Clear();
        MimicClips.Clear();
    }

    /// <summary>
    /// Uses the Steam id when it is nonzero, and otherwise name plus slot, e.g. "name#2". The same
    /// key identifies a voice locally and on the server.
    /// </summary>
    internal static string PlayerKey(PlayerControllerB p) =>
        p.playerSteamId != 0 ? p.playerSteamId.ToString() : $"{p.playerUsername}#{p.playerClientId}";

    /// <summary>
    /// Matches actualClientId, the network id, not the player slot. Uncontrolled slots are skipped,
    /// and the result is null if nothing matches or no round object exists.
    /// </summary>
    internal static PlayerControllerB PlayerByClient(ulong clientId)
    {
        if (StartOfRound.Instance == null) return null;
        return StartOfRound.Instance.allPlayerScripts
            .FirstOrDefault(p => p.isPlayerControlled && p.actualClientId == clientId);
    }

    /// <summary>
    /// had is true only when the stored value was true, so the stored clip and the server copy are
    /// forgotten only on a change from allowed to denied.
    /// </summary>
    internal void SetConsent(ulong clientId, bool allowed)
    {
        var had = consent.TryGetValue(clientId, out var was) && was;
        consent[clientId] = allowed;
        var player = PlayerByClient(clientId);
        Plugin.Log.LogInfo($"Voice cloning consent from {player?.playerUsername ?? "client " + clientId}: {(allowed ? "allowed" : "denied")}");
        // Withdrawing consent removes the cloned voice we hold for that player.
        if (had && !allowed && player != null)
        {
            MimicClips.Forget(PlayerKey(player));
            // Fire-and-forget: the reply, and any failure, is ignored.
            Post("/forget", new JObject { ["key"] = PlayerKey(player) }, 10, _ => { });
        }
    }

    /// <summary>Someone's voice is needed: the AI in room, or random clips on their own.</summary>
    internal bool WantsVoice => AiOnline || Cfg.RandomClips.Value;

    /// <summary>
    /// Keyed by actualClientId, like SetConsent.
    /// </summary>
    internal bool HasConsent(PlayerControllerB p) =>
        consent.TryGetValue(p.actualClientId, out var ok) && ok;

    void Update()
    {
        if (!IsHost || StartOfRound.Instance == null) return;

        // The next time is set before the coroutine starts. With the probe's 3-second timeout, one
        // check ends before the next begins.
        if (Time.realtimeSinceStartup >= nextHealthCheck)
        {
            nextHealthCheck = Time.realtimeSinceStartup + 10f;
            StartCoroutine(CheckHealth());
        }

        if (Time.time >= nextSightCheck)
        {
            nextSightCheck = Time.time + 0.25f;
            TrackSightings();
        }

        // Runs on every host frame, unlike the throttled checks above.
        HabitRecorder.Sample();

        // Round boundaries.
        var inShip = StartOfRound.Instance.inShipPhase;
        // Trace: the first frame in orbit sets the flag without a call. The first frame on a moon,
        // e.g. a host loading straight into a round, reports a start. Later, a change from true to
        // false reports a start and a change from false to true reports an end.
        if (wasInShipPhase != inShip)
        {
            var first = !wasInShipPhase.HasValue;
            wasInShipPhase = inShip;
            if (!first || !inShip)
                OnRoundChanged(started: !inShip);
        }

        // Drop any upload that stalled, e.g. after someone disconnected mid-utterance.
        foreach (var key in uploads.Where(u => Time.realtimeSinceStartup - u.Value.assembly.Started > 30f).Select(u => u.Key).ToList())
            uploads.Remove(key);
    }

    void OnRoundChanged(bool started)
    {
        // Lures and sightings belong to one round, so both are reset at a start and at an end.
        MonsterLure.Reset();
        lastSeen.Clear();

        var moon = StartOfRound.Instance.currentLevel;
        Plugin.Log.LogInfo(started
            ? $"Round started on {moon?.PlanetName ?? "?"}"
            : "Round ended");

        // The server hears about round changes only while it is known to be online.
        if (!AiOnline) return;
        Post("/round", new JObject
        {
            ["state"] = started ? "started" : "ended",
            ["moon"] = moon != null ? moon.PlanetName : "",
        }, 10, _ => { });
    }

    // ---- AI server plumbing ----

    IEnumerator CheckHealth()
    {
        using var req = UnityWebRequest.Get(Cfg.ServerUrl.Value.TrimEnd('/') + "/health");
        req.timeout = 3;
        yield return req.SendWebRequest();
        // Any non-success result, including a timeout, connection error or HTTP error status,
        // counts as offline.
        var online = req.result == UnityWebRequest.Result.Success;
        // The status is logged and broadcast only when it changes. The else branch keeps
        // rebroadcasting until ModNetwork reports the status as known.
        if (online != AiOnline)
        {
            AiOnline = online;
            Plugin.Log.LogInfo(online ? "AI server is online" : $"AI server is offline ({Cfg.ServerUrl.Value}); Masked use scripted behaviour");
            ModNetwork.Instance?.BroadcastHostStatus();
        }
        else if (ModNetwork.Instance != null && !ModNetwork.HostStatusKnown)
        {
            // Keep retrying until every client has heard the host's status at least once.
            ModNetwork.Instance.BroadcastHostStatus();
        }
    }

    /// <summary>
    /// Serializes compactly and runs the request as a coroutine on this component, so the request
    /// stops if the component is destroyed.
    /// </summary>
    internal void Post(string path, JObject body, int timeoutSeconds, Action<JObject> done)
        => StartCoroutine(PostRoutine(path, body.ToString(Newtonsoft.Json.Formatting.None), timeoutSeconds, done));

    /// <summary>
    /// Calls done exactly once per finished request: with the parsed object on success, or with
    /// null on a network error, an HTTP error or an answer that is not a JSON object. Callers
    /// therefore treat null as failure.
    /// </summary>
    static IEnumerator PostRoutine(string path, string json, int timeoutSeconds, Action<JObject> done)
    {
        var url = Cfg.ServerUrl.Value.TrimEnd('/') + path;
        using var req = new UnityWebRequest(url, "POST");
        req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        req.timeout = timeoutSeconds;
        yield return req.SendWebRequest();

        JObject result = null;
        if (req.result == UnityWebRequest.Result.Success)
        {
            try { result = JObject.Parse(req.downloadHandler.text); }
            catch (Exception e) { Plugin.Log.LogWarning($"{path}: bad answer: {e.Message}"); }
        }
        else Plugin.Log.LogDebug($"{path} failed: {req.error} {req.downloadHandler?.text}");

        // A throwing callback is logged here, so it cannot break the coroutine or the logging of
        // the request.
        try { done(result); }
        catch (Exception e) { Plugin.Log.LogError($"{path} handler failed: {e}"); }
    }

    internal void ReceiveVoiceChunk(ulong sender, int utterance, int index, int count, int rate, byte[] data)
    {
        // Rejects bad headers before touching any state: a chunk count outside 1 to 200, or a rate
        // outside 8000 to 48000 Hz.
        if (count <= 0 || count > 200 || rate < 8000 || rate > 48000) return;
        var player = PlayerByClient(sender);
        // Uploads are dropped while nothing would use the voice, and from players without consent.
        if (player == null || !HasConsent(player) || !WantsVoice) return;

        var key = (sender, utterance);
        if (!uploads.TryGetValue(key, out var upload))
        {
            upload = (new ChunkAssembly(count, Time.realtimeSinceStartup), rate);
            uploads[key] = upload;
        }
        // A chunk whose count disagrees with the first chunk of its utterance is ignored. The rate
        // also stays as the first chunk set it.
        if (upload.assembly.Count != count) return;
        // The upload stays pending until Add reports true. After that it is removed, so a
        // duplicate late chunk starts a new assembly that later goes stale.
        if (!upload.assembly.Add(index, data)) return;
        uploads.Remove(key);

        // Chunks arrive mu-law encoded and are decoded to float samples before use.
        Ingest(player, AudioCodec.MuLawDecode(upload.assembly.Join()), rate);
    }

    internal void Ingest(PlayerControllerB player, float[] samples, int rate)
    {
        // Save the voice to disk when configured.
        if (Cfg.SaveAudioToDisk.Value)
        {
            // Files go under a folder per sanitized username, named by local time to the
            // millisecond. A write failure is logged and does not stop ingest.
            var path = Path.Combine(Plugin.AudioDumpDir, MakeSafe(player.playerUsername),
                $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
            try { AudioCodec.WriteWav(path, samples, rate); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save {path}: {e.Message}"); }
        }

        // Keep living players' clips for random playback.
        var wasDead = player.isPlayerDead;
        // Only living players' clips enter the random pool, so a dead player's speech is never
        // replayed as if they were alive.
        if (Cfg.RandomClips.Value && !wasDead)
            MimicClips.Add(PlayerKey(player), samples, rate);

        // Without the AI server, local storage is all that happens.
        if (!AiOnline) return;
        var body = new JObject
        {
            ["key"] = PlayerKey(player),
            ["name"] = player.playerUsername,
            ["sample_rate"] = rate,
            ["pcm16"] = AudioCodec.ToPcm16Base64(samples),
            ["source"] = "voice",
            ["dead"] = wasDead,
        };
        // The callback runs up to 30 seconds later, so it checks again whether the speaker has
        // died in the meantime.
        Post("/ingest", body, 30, result =>
        {
            var text = result?.Value<string>("text") ?? "";
            if (text.Length == 0 || player == null || player.isPlayerDead) return;

            // Every mimic hears it; the one with the best reply score is the one addressed.
            var mimics = MimicBrain.All.Where(b => b != null).ToList();
            // The lowest non-negative score wins, and negative scores rule a mimic out. With
            // scores 3, -1 and 1.5, the mimic scoring 1.5 is addressed. OrderBy is stable, so a
            // tie goes to the earlier mimic.
            var closest = mimics
                .Select(b => (brain: b, score: b.ReplyScore(player, text)))
                .Where(x => x.score >= 0)
                .OrderBy(x => x.score)
                .Select(x => x.brain)
                .FirstOrDefault();
            // Every mimic is told. If none qualified, closest is null and none are flagged as
            // addressed.
            foreach (var mimic in mimics) mimic.OnSpeech(player, text, mimic == closest);
        });
    }

    /// <summary>
    /// Replaces every character except letters, digits, '-' and '_' with '_', so "a b.c" becomes
    /// "a_b_c".
    /// </summary>
    static string MakeSafe(string name)
        => new(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// A non-empty started value is an existing stream id that StreamLine polls without asking for
    /// a new one.
    /// </summary>
    internal void Speak(MimicBrain brain, string text, string started = "")
    {
        if (Cfg.StreamLines.Value)
        {
            StartCoroutine(StreamLine(brain, text, started));
            return;
        }

        // Captured now so the log line still has a name when the reply arrives.
        var copied = brain.Copied;
        Post("/speak_line", LineRequest(brain, text), 60, result =>
        {
            // Stay silent rather than fall back to the wrong voice.
            if (result == null || !Alive(brain)) return;
            // A missing ready field counts as not ready.
            if (!(result.Value<bool?>("ready") ?? false))
            {
                Plugin.Log.LogDebug($"No cloned voice for {copied.playerUsername} yet");
                return;
            }
            var samples = ReadPcm(result);
            if (samples.Length == 0) return;
            MimicVoice.Fade(samples, 160);
            // A whole line takes a fresh id and is sent as one piece run that carries both the
            // start and final flags.
            var line = nextLineId++;
            var seq = 0;
            SendPiece(brain, line, ref seq, samples, start: true, final: true);
        });
    }

    /// <summary>Plays a line of stored audio through a monster.</summary>
    internal void PlayClip(MimicBrain brain, float[] samples)
    {
        // Same delivery as a non-streamed line, for audio already held locally.
        MimicVoice.Fade(samples, 160);
        var line = nextLineId++;
        var seq = 0;
        SendPiece(brain, line, ref seq, samples, start: true, final: true);
    }

    /// <summary>
    /// Pulls a line from the server a piece at a time while it's being synthesized, and plays
    /// each piece as it arrives, rather than waiting for the whole line.
    /// </summary>
    IEnumerator StreamLine(MimicBrain brain, string text, string startedStream = "")
    {
        // Each Post below reports through the flag, and since PostRoutine always calls back, every
        // WaitUntil ends.
        var copied = brain.Copied;
        JObject reply = null;
        bool answered = false;

        var stream = startedStream;
        if (stream.Length == 0)
        {
            Post("/speak_stream", LineRequest(brain, text), 15, r => { reply = r; answered = true; });
            yield return new WaitUntil(() => answered);
            stream = reply?.Value<string>("stream") ?? "";
            // No stream id, or a voice that is not ready, ends the line before any id or piece is
            // used.
            if (!(reply?.Value<bool?>("ready") ?? false) || stream.Length == 0)
            {
                Plugin.Log.LogDebug($"No cloned voice for {copied.playerUsername} yet");
                yield break;
            }
        }

        var line = nextLineId++;
        var seq = 0;
        // The server's position in the stream, returned with each answer and echoed in the next
        // poll, so audio is neither repeated nor skipped.
        var offset = 0;
        var failures = 0;
        var started = false;
        // The start of polling, for the 30-second limits below.
        var since = Time.realtimeSinceStartup;

        while (true)
        {
            // Checked before and after each poll, because the Masked can die while a request is in
            // flight.
            if (!Alive(brain)) yield break;

            reply = null;
            answered = false;
            var poll = new JObject { ["stream"] = stream, ["offset"] = offset, ["lead"] = Cfg.StreamLeadSeconds.Value };
            Post("/speak_poll", poll, 10, r => { reply = r; answered = true; });
            yield return new WaitUntil(() => answered);
            if (!Alive(brain)) yield break;

            var got = reply;
            var timedOut = Time.realtimeSinceStartup - since > 30f;
            // Trace: failures 1 to 4 wait 0.2 s and retry. The fifth null in a row, or any null
            // after 30 s, sends an empty final piece.
            if (got == null)
            {
                // The server restarted or it's slow right now. Keep trying for a while before
                // giving the line up, counting from where we got to so nothing plays twice.
                if (++failures < 5 && !timedOut)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    continue;
                }
                // Close the line, so clients don't wait out their own timeout.
                SendPiece(brain, line, ref seq, Array.Empty<float>(), start: false, final: true);
                yield break;
            }
            // Any answer resets the count, so only consecutive failures end the line.
            failures = 0;

            // A missing done field counts as finished, so a reply without it ends the line.
            var done = got.Value<bool?>("done") ?? true;
            // A line still unfinished after this long is hung; cut it off.
            if (timedOut && !done)
            {
                Plugin.Log.LogWarning($"Line for {copied.playerUsername} took too long; dropped");
                SendPiece(brain, line, ref seq, Array.Empty<float>(), start: false, final: true);
                yield break;
            }

            var samples = ReadPcm(got);
            offset = got.Value<int?>("offset") ?? offset;
            var speed = got.Value<float?>("speed") ?? 0;
            // Seconds of audio the server has produced so far, used only for the log. For example,
            // an offset of two rates' worth of samples is 2.0 s.
            var ready = (float)offset / AudioCodec.NetRate;

            // The start flag is sent at most once: on the first answer that is either complete or
            // marked start_ok.
            var full = !started && (done || (got.Value<bool?>("start_ok") ?? false));
            // An empty piece is still sent when it must carry the start or final flag.
            if (samples.Length > 0 || full || done)
            {
                SendPiece(brain, line, ref seq, samples, start: full, final: done);
            }
            if (full)
            {
                started = true;
                Plugin.Log.LogDebug($"Line for {copied.playerUsername}: playing after {Time.realtimeSinceStartup - since:0.00}s " +
                    $"({(done ? "complete" : $"streaming at {speed:0.00}x with {ready:0.0}s ready")})");
            }
            if (done)
            {
                var error = got.Value<string>("error") ?? "";
                if (error.Length > 0) Plugin.Log.LogWarning($"Line for {copied.playerUsername} failed: {error}");
                yield break;
            }

            // Polls again after 0.1 s.
            yield return new WaitForSecondsRealtime(0.1f);
        }
    }

    /// <summary>
    /// The request for a line's voice, or null when lines aren't streamed or the copied
    /// player hasn't consented.
    /// </summary>
    internal JObject VoiceRequest(MimicBrain brain)
    {
        // The body matches LineRequest without text.
        if (!Cfg.StreamLines.Value || !HasConsent(brain.Copied)) return null;
        var body = LineRequest(brain, "");
        body.Remove("text");
        return body;
    }

    /// <summary>
    /// Fire-and-forget, like the other calls that ignore replies.
    /// </summary>
    internal void CancelLine(string stream)
        => Post("/speak_cancel", new JObject { ["stream"] = stream }, 5, _ => { });

    /// <summary>
    /// as_name stays empty unless the mimic has been renamed. The audio is requested at the network
    /// rate.
    /// </summary>
    static JObject LineRequest(MimicBrain brain, string text) => new()
    {
        ["key"] = PlayerKey(brain.Copied),
        ["name"] = brain.Copied.playerUsername,
        ["as_name"] = brain.Renamed ? brain.Name : "",
        ["text"] = text,
        ["sample_rate"] = AudioCodec.NetRate,
    };

    /// <summary>
    /// Includes ModNetwork because SendPiece calls its RPC.
    /// </summary>
    static bool Alive(MimicBrain brain) =>
        brain != null && brain.Masked != null && !brain.Masked.isEnemyDead && ModNetwork.Instance != null;

    /// <summary>
    /// A missing or empty pcm16 field gives no samples. A missing rate is taken as the network
    /// rate, and the audio is then resampled to that rate.
    /// </summary>
    static float[] ReadPcm(JObject r)
    {
        var b64 = r.Value<string>("pcm16") ?? "";
        if (b64.Length == 0) return Array.Empty<float>();
        var rate = r.Value<int?>("sample_rate") ?? AudioCodec.NetRate;
        return AudioCodec.Resample(AudioCodec.FromPcm16Base64(b64), rate, AudioCodec.NetRate);
    }

    /// <summary>
    /// seq is passed by reference so numbering continues across calls for one line. Only the final
    /// chunk carries the start or final flag. Example: three chunks with seq at 4 go out as 4, 5
    /// and 6, the flags ride on 6, and seq ends at 7.
    /// </summary>
    static void SendPiece(MimicBrain brain, int line, ref int seq, float[] samples, bool start, bool final)
    {
        var enemy = new NetworkObjectReference(brain.Masked.NetworkObject);
        var pieces = AudioCodec.Chunk(AudioCodec.MuLawEncode(samples));
        for (var i = 0; i < pieces.Length; i++)
        {
            var last = i == pieces.Length - 1;
            ModNetwork.Instance.VoiceStreamClientRpc(enemy, line, seq++, AudioCodec.NetRate, pieces[i],
                start && last, final && last);
        }
    }

    // ---- Spawning at round start ----

    internal bool LeftVanilla(MaskedPlayerEnemy masked) => leftVanilla.Contains(masked);

    /// <summary>
    /// Lapses after 5 seconds even if setup has not finished.
    /// </summary>
    internal bool SettingUp(MaskedPlayerEnemy masked) =>
        settingUp.TryGetValue(masked, out var since) && Time.time - since < 5f;

    internal void OnMaskedStart(MaskedPlayerEnemy masked)
    {
        settingUp[masked] = Time.time;
        StartCoroutine(SetUp(masked));
    }

    /// <summary>
    /// Waits for the nested setup however it ends, including its early exits, and then clears the
    /// setting-up mark.
    /// </summary>
    IEnumerator SetUp(MaskedPlayerEnemy masked)
    {
        yield return StartCoroutine(SetupWhenReady(masked));
        // Held back from vanilla AI until we know which player this one is, so it can't
        // stalk live crew while we decide.
        settingUp.Remove(masked);
    }

    IEnumerator SetupWhenReady(MaskedPlayerEnemy masked)
    {
        // Give the game a beat to finish initializing the spawn.
        yield return new WaitForSeconds(0.5f);
        // Any of these may have changed during the half-second wait.
        if (masked == null || masked.isEnemyDead || ModNetwork.Instance == null) yield break;
        if (masked.GetComponent<MimicDisguise>() != null) yield break; // Already one of ours.

        PlayerControllerB copy = null;
        var revived = false;
        var startsOutside = false;

        // There are three sources, in order: a spawn this class requested, a vanilla Masked
        // already copying someone, or a fresh choice.
        if (pendingCopies.TryGetValue(masked.NetworkObjectId, out var pending))
        {
            pendingCopies.Remove(masked.NetworkObjectId);
            // copyClient is the playerClientId stored by SpawnMasked, used here as an index into
            // allPlayerScripts.
            copy = StartOfRound.Instance.allPlayerScripts[pending.copyClient];
            revived = pending.revived;
            if (pending.witnesses.Length > 0)
                reviveWitnesses[masked.NetworkObjectId] = pending.witnesses;
        }
        else if (masked.mimickingPlayer != null)
        {
            // A vanilla spawn already set to copy someone.
            copy = masked.mimickingPlayer;
            // A vanilla Masked copying a dead player counts as a revive.
            revived = copy.isPlayerDead;
        }
        else
        {
            copy = ChooseCopy(masked);
            // Only the freshly chosen case can be handed starting scrap.
            startsOutside = true;
        }

        // ChooseCopy returns null when no player is alive.
        if (copy == null)
        {
            Plugin.Log.LogInfo("No player to copy; leaving this Masked vanilla");
            // Mark it vanilla so it can hunt.
            leftVanilla.RemoveWhere(m => m == null);
            leftVanilla.Add(masked);
            yield break;
        }

        // The configured name is trimmed before use.
        ModNetwork.Instance.SetupMimic(masked, copy, revived, Cfg.MimicName.Value.Trim());

        if (startsOutside && Cfg.SpawnWithScrap.Value)
            StartCoroutine(GiveStartingScrap(masked));
    }

    /// <summary>
    /// Most of these come out with nothing, which would leave them empty-handed all day
    /// until they happened to wander near something. Give them a cheap, plausible piece to
    /// be carrying from the start.
    /// </summary>
    IEnumerator GiveStartingScrap(MaskedPlayerEnemy masked)
    {
        // Any missing round object ends the coroutine without spawning anything.
        var level = StartOfRound.Instance.currentLevel;
        var round = RoundManager.Instance;
        if (level == null || round == null || level.spawnableScrap == null) yield break;

        // Light, one-handed scrap the level can give, weighted by how common it is there.
        var pool = level.spawnableScrap
            .Where(s => s.rarity > 0 && s.spawnableItem != null && s.spawnableItem.spawnPrefab != null
                        && s.spawnableItem.isScrap && !s.spawnableItem.twoHanded && s.spawnableItem.weight <= 1.25f)
            .ToList();
        // With nothing that fits, the Masked stays empty-handed.
        if (pool.Count == 0) yield break;

        // The weighted pick works like this: the integer Range excludes its upper bound, so the
        // roll lies in [0, total). With rarities 10, 30 and 60 and a roll of 35, subtracting gives
        // 25 and then -5, so the second item is picked.
        var roll = UnityEngine.Random.Range(0, pool.Sum(s => s.rarity));
        Item pick = pool.First(s => (roll -= s.rarity) < 0).spawnableItem;

        // Falls back to the props container when the round has no scrap container.
        var parent = round.spawnedScrapContainer != null ? round.spawnedScrapContainer : StartOfRound.Instance.propsContainer;
        var instance = UnityEngine.Object.Instantiate(pick.spawnPrefab, masked.transform.position + Vector3.up,
            Quaternion.identity, parent);
        var grabbable = instance.GetComponent<GrabbableObject>();
        var obj = instance.GetComponent<NetworkObject>();
        // A prefab missing either component is destroyed before it is ever spawned on the network.
        if (grabbable == null || obj == null) { UnityEngine.Object.Destroy(instance); yield break; }

        // The rolled value is scaled by the round's multiplier, truncated and kept at least 1. For
        // example, a roll of 30 with a multiplier of 0.4 gives 12.
        var value = Mathf.Max(1, (int)(UnityEngine.Random.Range(pick.minValue, pick.maxValue) * round.scrapValueMultiplier));
        grabbable.scrapValue = value;
        // Marks the item as inside whenever the Masked is not outside.
        grabbable.isInFactory = !masked.isOutside;
        obj.Spawn();

        // Give the clients time to spawn the item before its value is synced.
        yield return new WaitForSeconds(0.3f);
        // The item or the Masked may have gone during the wait.
        if (grabbable == null || masked == null || masked.isEnemyDead) yield break;
        round.SyncScrapValuesClientRpc(new[] { new NetworkObjectReference(obj) }, new[] { value });

        // If no brain is attached, the item is left where it spawned.
        var brain = masked.GetComponent<MimicBrain>();
        if (brain == null) yield break;
        brain.GiveStartingItem(grabbable);
        Plugin.Log.LogInfo($"{brain.Copied.playerUsername}'s Masked starts out holding a {pick.itemName} (${value})");
    }

    /// <summary>
    /// Each set of witnesses can be taken only once. Later calls return an empty array.
    /// </summary>
    internal PlayerControllerB[] TakeWitnesses(MaskedPlayerEnemy masked)
    {
        if (!reviveWitnesses.TryGetValue(masked.NetworkObjectId, out var ws)) return Array.Empty<PlayerControllerB>();
        reviveWitnesses.Remove(masked.NetworkObjectId);
        return ws;
    }

    PlayerControllerB ChooseCopy(MaskedPlayerEnemy masked)
    {
        var alive = StartOfRound.Instance.allPlayerScripts
            .Where(p => p.isPlayerControlled && !p.isPlayerDead).ToList();
        if (alive.Count == 0) return null;
        // Spread the crew out: prefer the player with the fewest mimickers on them.
        var fewest = alive.Min(MimickerCount);
        alive = alive.Where(p => MimickerCount(p) == fewest).ToList();

        // Prefer consenting players, but always fall back so there are no gaps.
        var pool = alive.Where(HasConsent).ToList();
        // Consenting players are used 75% of the time when any exist. Otherwise all remaining
        // players are candidates, so a Masked always gets someone.
        var candidates = pool.Count > 0 && UnityEngine.Random.value < 0.75f ? pool : alive;
        // Picks the farthest player, with up to 30 units of random bonus. Distances of 40 and 55
        // can swap, because the gap is under 30.
        return candidates
            .OrderByDescending(p => Vector3.Distance(p.transform.position, masked.transform.position)
                                    + UnityEngine.Random.Range(0f, 30f))
            .First();
    }

    /// <summary>
    /// Counts only brains whose Masked is still alive.
    /// </summary>
    internal static int MimickerCount(PlayerControllerB p) =>
        MimicBrain.All.Count(b => b != null && b.Masked != null && !b.Masked.isEnemyDead && b.Copied == p);

    /// <summary>The Masked enemy type, looked up in the levels' spawn lists.</summary>
    internal EnemyType MaskedType
    {
        get
        {
            // Only a found type is cached, so a miss repeats the search on the next call.
            if (maskedType != null) return maskedType;
            foreach (var level in StartOfRound.Instance.levels)
            {
                foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
                {
                    // Checks each level's inside, outside and daytime lists in turn and takes the
                    // first enemy named "Masked".
                    var spawnable = list?.FirstOrDefault(e => e.enemyType != null && e.enemyType.enemyName == "Masked");
                    if (spawnable != null) return maskedType = spawnable.enemyType;
                }
            }
            return null;
        }
    }

    internal MaskedPlayerEnemy SpawnMasked(Vector3 position, float yRot, PlayerControllerB copy,
        bool revived, PlayerControllerB[] witnesses = null)
    {
        var type = MaskedType;
        if (type == null) { Plugin.Log.LogWarning("Couldn't find the Masked enemy type"); return null; }

        // Looks for walkable ground within 5 units first, then widens to 12.
        var safe = RoundManager.Instance.GetNavMeshPosition(position, default, 5f);
        if (!RoundManager.Instance.GotNavMeshPositionResult)
            safe = RoundManager.Instance.GetNavMeshPosition(position, default, 12f);
        if (!RoundManager.Instance.GotNavMeshPositionResult)
        {
            Plugin.Log.LogWarning("No walkable ground near there; no Masked spawned");
            return null;
        }

        var net = RoundManager.Instance.SpawnEnemyGameObject(safe, yRot, -1, type);
        // A failed spawn returns null without recording anything.
        if (!net.TryGet(out var netObj)) return null;
        var masked = netObj.GetComponent<MaskedPlayerEnemy>();

        // Recorded under the network id so SetupWhenReady can find the request when this Masked
        // starts. A null witnesses argument becomes an empty array.
        if (copy != null)
            pendingCopies[netObj.NetworkObjectId] = ((int)copy.playerClientId, revived, witnesses ?? Array.Empty<PlayerControllerB>());
        return masked;
    }

    // ---- Death and the watchers ----

    /// <summary>Records who can currently see each living player.</summary>
    void TrackSightings()
    {
        var players = StartOfRound.Instance.allPlayerScripts
            .Where(p => p.isPlayerControlled && !p.isPlayerDead).ToList();
        // The configured range is truncated to whole units in the line-of-sight check below.
        var range = Cfg.WatchedRange.Value;

        // Each living player checks whether the others are in view.
        foreach (var target in players)
        {
            // Aims 1.2 units above the target's origin rather than at its feet.
            var eye = target.transform.position + Vector3.up * 1.2f;
            foreach (var watcher in players)
            {
                if (watcher == target) continue;
                // The key puts the target first, which is the order Witnesses looks it up in.
                if (watcher.HasLineOfSightToPosition(eye, 70, (int)range))
                    lastSeen[((int)target.playerClientId, (int)watcher.playerClientId)] = Time.time;
            }
        }
    }

    /// <summary>
    /// Every brain is notified, through a snapshot of the list, before any revive checks run.
    /// </summary>
    internal void OnPlayerDied(PlayerControllerB player)
    {
        // Every mimic hears of the death.
        foreach (var brain in MimicBrain.All.ToList())
            brain.OnPlayerDied(player);

        // Without a body there is nothing to revive from.
        if (!Cfg.ReviveEnabled.Value || player.deadBody == null) return;

        // No revives in orbit, while the ship leaves, or inside the ship.
        if (StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving
            || player.isInHangarShipRoom) return;
        if (StartOfRound.Instance.currentLevel != null && StartOfRound.Instance.currentLevel.levelID == 3) return;

        var witnesses = Witnesses(player);
        var watched = witnesses.Length > 0
            ? "while " + string.Join(", ", witnesses.Select(w => w.playerUsername)) + " watched"
            : "with nobody watching";

        // With ReviveOnlyUnobserved set, any witness at all blocks the revive.
        if (witnesses.Length > 0 && Cfg.ReviveOnlyUnobserved.Value)
        {
            Plugin.Log.LogInfo($"{player.playerUsername} died {watched}; no revive");
            return;
        }

        // The roll is 0 to 99, so 25 revives on 25 of 100 rolls, 0 never revives and 100 always
        // does.
        if (UnityEngine.Random.Range(0, 100) >= Cfg.ReviveChancePercent.Value)
        {
            Plugin.Log.LogInfo($"{player.playerUsername} died {watched}; no revive this time ({Cfg.ReviveChancePercent.Value}% chance)");
            return;
        }

        Plugin.Log.LogInfo($"{player.playerUsername} died {watched}; reviving as a Masked in {Cfg.ReviveDelay.Value:0}s");
        StartCoroutine(Revive(player, witnesses));
    }

    /// <summary>
    /// A watcher counts only if they saw the dead player within the last 2 seconds and are still
    /// alive. Sightings are refreshed every quarter second.
    /// </summary>
    PlayerControllerB[] Witnesses(PlayerControllerB dead)
    {
        return StartOfRound.Instance.allPlayerScripts
            .Where(q => q != dead && q.isPlayerControlled && !q.isPlayerDead
                        && lastSeen.TryGetValue(((int)dead.playerClientId, (int)q.playerClientId), out var t)
                        && Time.time - t < 2f)
            .ToArray();
    }

    IEnumerator Revive(PlayerControllerB player, PlayerControllerB[] witnesses)
    {
        // The delay is scaled game time.
        yield return new WaitForSeconds(Cfg.ReviveDelay.Value);

        var body = player.deadBody;
        // The revive is abandoned if the body was removed, reached the ship, or the round is
        // ending.
        if (body == null || body.deactivated || body.isInShip || StartOfRound.Instance.shipIsLeaving
            || StartOfRound.Instance.inShipPhase) yield break;
        // The revive is also abandoned while someone is carrying the body.
        if (body.grabBodyObject != null && body.grabBodyObject.isHeld) yield break;
        if (!player.isPlayerDead) yield break;

        var at = body.transform.position;
        // The new Masked is spawned at the body with a random facing, and the witnesses are passed
        // on through pendingCopies.
        var revived = SpawnMasked(at, UnityEngine.Random.Range(0f, 360f), player, true, witnesses);
        if (revived == null) yield break;

        // Hides the body on clients and points the dead player's redirect at the new Masked.
        ModNetwork.Instance?.HideDeadBodyClientRpc((int)player.playerClientId);
        player.redirectToEnemy = revived;
    }
}
