// Stand-in for the local AI server: plain answers computed from each request (no speech recognition, voice cloning or language model).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AiServer;

internal static class Program
{
    const double Speed = 2.0;                 // streamed lines are "synthesized" at twice real time
    const double PollSeconds = 0.1;           // the plug-in polls a stream every 0.1 s
    const string CollectFile = "training-data.jsonl";

    sealed class Line
    {
        public string Key;
        public short[] Samples;
        public int Rate;
        public int Polls;
    }

    static readonly Dictionary<string, (short[] pcm, int rate)> voices = new();
    static readonly Dictionary<string, Line> streams = new();
    static readonly Dictionary<string, int> turns = new();
    static int nextStream;

    static void Main(string[] args)
    {
        var port = 5279;
        var at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"AI server stand-in listening on http://127.0.0.1:{port}");

        // One request at a time, so the tables need no locking.
        while (true)
        {
            var ctx = listener.GetContext();
            var path = ctx.Request.Url.AbsolutePath;
            JObject answer;
            var status = 200;
            string note;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var text = reader.ReadToEnd();
                var req = text.Trim().Length > 0 ? JObject.Parse(text) : new JObject();
                (answer, note) = Handle(ctx.Request.HttpMethod, path, req);
                if (answer == null) { status = 404; answer = new JObject { ["error"] = "no such path" }; }
            }
            catch (Exception e)
            {
                status = 500;
                answer = new JObject { ["error"] = e.Message };
                note = "error: " + e.Message;
            }
            Console.WriteLine($"{ctx.Request.HttpMethod} {path} {status} {note}");

            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    static (JObject, string) Handle(string method, string path, JObject req)
    {
        switch (method + " " + path)
        {
            case "GET /health":
                return (new JObject { ["ok"] = true }, "");
            case "POST /round":
                return (new JObject(), $"{req["state"]} {req["moon"]}");
            case "POST /forget":
            {
                var key = (string)req["key"] ?? "";
                voices.Remove(key);
                foreach (var id in streams.Where(s => s.Value.Key == key).Select(s => s.Key).ToList()) streams.Remove(id);
                return (new JObject(), key);
            }
            case "POST /ingest":
            {
                var pcm = FromBase64((string)req["pcm16"] ?? "");
                var rate = (int?)req["sample_rate"] ?? 16000;
                if (pcm.Length == 0) return (new JObject { ["text"] = "" }, "empty");
                voices[(string)req["key"] ?? ""] = (pcm, rate);
                var seconds = (double)pcm.Length / rate;
                var text = $"({seconds:0.0} seconds of speech from {req["name"]})";
                return (new JObject { ["text"] = text }, text);
            }
            case "POST /decide":
                return Decide(req);
            case "POST /speak_line":
            {
                var rate = (int?)req["sample_rate"] ?? 16000;
                var line = Voice(req, (string)req["text"] ?? "", rate);
                if (line == null) return (new JObject { ["ready"] = false }, "no voice yet");
                return (new JObject { ["ready"] = true, ["pcm16"] = ToBase64(line, 0, line.Length), ["sample_rate"] = rate },
                    $"{(double)line.Length / rate:0.00}s");
            }
            case "POST /speak_stream":
            {
                var id = StartStream(req, (string)req["text"] ?? "");
                return (new JObject { ["ready"] = id.Length > 0, ["stream"] = id }, id.Length > 0 ? id : "no voice yet");
            }
            case "POST /speak_poll":
                return Poll(req);
            case "POST /speak_cancel":
                streams.Remove((string)req["stream"] ?? "");
                return (new JObject(), (string)req["stream"]);
        }
        return (null, "");
    }

    /// <summary>Takes the allowed actions, players, items and emotes of the request in turn, per mimic.</summary>
    static (JObject, string) Decide(JObject req)
    {
        var mimic = (string)req["mimic"] ?? "";
        turns.TryGetValue(mimic, out var n);
        turns[mimic] = n + 1;
        JToken Pick(JToken list) => list is JArray a && a.Count > 0 ? a[n % a.Count] : null;

        var action = (string)Pick(req["allowed"]) ?? "follow";
        var player = Pick(req["players"]);
        var target = (string)player?["name"] ?? "";

        // Seen items go by their id; carried ones ("slot1: Brass key (...)") by their slot.
        var item = "";
        if (action == "pick_up") item = (string)Pick(req["items_in_view"])?["id"] ?? "";
        else if (action is "drop" or "hold") item = ((string)Pick(req["you"]?["inventory"]) ?? "").Split(':')[0];

        var emote = action == "emote" ? (string)Pick(req["emotes"]) ?? "" : "";
        var sign = emote.Length > 0 ? (target.Length > 0 ? "hi " + target : "hi") : "";

        var say = "";
        var talk = req["talk"];
        if ((bool?)talk?["allowed"] == true)
        {
            var replyTo = (string)talk["reply_to"] ?? "";
            var who = replyTo.Split(':')[0].Trim();
            var name = target.Length > 0 ? target : "guys";
            say = replyTo.Length > 0
                ? new[] { $"Yeah {who}, I heard you.", $"Sure thing, {who}.", $"Okay {who}, got it." }[n % 3]
                : new[] { $"Hey {name}, over here.", $"{name}, wait for me.", $"You okay, {name}?", $"Stick together, {name}." }[n % 4];
        }

        // With the copied player's voice request, the line's audio starts at once.
        var stream = say.Length > 0 && req["voice"] is JObject voice ? StartStream(voice, say) : "";

        // The listed player most suspicious of the mimic is onto it, from 30 on.
        var onto = (req["players"] as JArray)?.Where(p => ((int?)p["suspicion_of_you"] ?? 0) >= 30)
            .OrderByDescending(p => (int)p["suspicion_of_you"]).FirstOrDefault();

        var answer = new JObject
        {
            ["action"] = action,
            ["target"] = target,
            ["item"] = item,
            ["say"] = say,
            ["emote"] = emote,
            ["sign_text"] = sign,
            ["reason"] = $"turn {n + 1}: {action} from {((JArray)req["allowed"])?.Count ?? 0} allowed actions",
            ["onto_you"] = (string)onto?["name"] ?? "",
            ["stream"] = stream,
        };
        var raw = answer.ToString(Formatting.None);
        if ((bool?)req["collect"] == true)
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, CollectFile),
                new JObject { ["request"] = req, ["answer"] = answer.DeepClone() }.ToString(Formatting.None) + "\n");
        answer["prompt"] = req.ToString(Formatting.None);
        answer["raw"] = raw;
        return (answer, $"mimic {mimic}: {action} target={target} item={item} emote={emote} say=\"{say}\" stream={stream}");
    }

    /// <summary>The player's own audio, looped or cut to 0.35 s + 0.06 s a character (at most 8 s), at the asked rate.</summary>
    static short[] Voice(JToken req, string text, int rate)
    {
        if (!voices.TryGetValue((string)req["key"] ?? "", out var v)) return null;
        var length = (int)(Math.Min(0.35 + 0.06 * text.Length, 8.0) * rate);
        var line = new short[length];
        for (var i = 0; i < length; i++) line[i] = v.pcm[(int)((long)i * v.rate / rate % v.pcm.Length)];
        return line;
    }

    static string StartStream(JToken req, string text)
    {
        var rate = (int?)req["sample_rate"] ?? 16000;
        var samples = Voice(req, text, rate);
        if (samples == null) return "";
        var id = "s" + ++nextStream;
        streams[id] = new Line { Key = (string)req["key"], Samples = samples, Rate = rate };
        return id;
    }

    /// <summary>The samples made since offset: each poll finds Speed times a poll's interval more made, so a stream
    /// keeps pace with the plug-in's clock (simulated or real) rather than this process's.</summary>
    static (JObject, string) Poll(JObject req)
    {
        var id = (string)req["stream"] ?? "";
        var offset = (int?)req["offset"] ?? 0;
        if (!streams.TryGetValue(id, out var s))
            return (new JObject { ["offset"] = offset, ["done"] = true, ["error"] = "unknown stream" }, id + " unknown");
        var ready = (int)Math.Min(s.Samples.Length, ++s.Polls * PollSeconds * Speed * s.Rate);
        offset = Math.Clamp(offset, 0, ready);
        var done = ready == s.Samples.Length;
        if (done) streams.Remove(id);
        var answer = new JObject
        {
            ["pcm16"] = ToBase64(s.Samples, offset, ready - offset),
            ["sample_rate"] = s.Rate,
            ["offset"] = ready,
            ["start_ok"] = done || ready >= ((double?)req["lead"] ?? 0) * s.Rate,
            ["done"] = done,
            ["speed"] = Speed,
            ["error"] = "",
        };
        return (answer, $"{id} {offset}..{ready} of {s.Samples.Length}{(done ? " done" : "")}");
    }

    // pcm16: base64 of 16-bit little-endian mono samples.
    static short[] FromBase64(string b64)
    {
        var bytes = Convert.FromBase64String(b64);
        var pcm = new short[bytes.Length / 2];
        for (var i = 0; i < pcm.Length; i++) pcm[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8);
        return pcm;
    }

    static string ToBase64(short[] pcm, int start, int count)
    {
        var bytes = new byte[count * 2];
        for (var i = 0; i < count; i++)
        {
            bytes[2 * i] = (byte)(pcm[start + i] & 0xFF);
            bytes[2 * i + 1] = (byte)(pcm[start + i] >> 8 & 0xFF);
        }
        return Convert.ToBase64String(bytes);
    }
}
