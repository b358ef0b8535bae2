// Drives the example host in the test: its world and commands, the player loop stepped without
// pacing, the config typed into its file first, and the AI server stand-in on a free port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using GameNetcodeStuff;
using Xunit;

namespace Tests;

static class World
{
    /// <summary>A new root folder for the loader (its BepInEx folder is made on the host's start).</summary>
    internal static string Root()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mimic-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static PlayerControllerB Player(string name) => StartOfRound.Instance.allPlayerScripts.First(p => p.playerUsername == name);

    /// <summary>The parts stand in the log in this order.</summary>
    internal static void InOrder(string log, params string[] parts)
    {
        var at = 0;
        foreach (var part in parts) Assert.True((at = log.IndexOf(part, at, StringComparison.Ordinal)) >= 0, "missing in order: " + part);
    }

    internal static string ConfigPath(string root) => Path.Combine(root, "BepInEx", "config", "com.nordebex.PlayerMimics.cfg");

    /// <summary>Types "Key = value" lines under their [Section] into the config file, as a user would.</summary>
    internal static void Set(string root, params (string section, string key, string value)[] settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(root))!);
        File.AppendAllLines(ConfigPath(root), settings.SelectMany(s => new[] { $"[{s.section}]", $"{s.key} = {s.value}" }));
    }

    /// <summary>
    /// Starts the host with these arguments and runs the steps: a string is a typed command, an
    /// Action runs when the host asks for the next command. Returns what the host printed.
    /// </summary>
    internal static string Play(string root, string[] args, params object[] steps)
    {
        // Without the AI server stand-in, the AI server is a free port where nothing listens.
        if (!File.Exists(ConfigPath(root)) || !File.ReadAllText(ConfigPath(root)).Contains("AiServerUrl"))
            Set(root, ("General", "AiServerUrl", $"http://127.0.0.1:{FreePort()}"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try { Host.Run(args.Concat(new[] { "--root", root }).ToArray(), new Script(steps), paced: false); }
        finally { Console.SetOut(console); }
        // Kept beside the config, to read when a test fails.
        File.WriteAllText(Path.Combine(root, "host.log"), output.ToString());
        return output.ToString();
    }

    internal static string Play(string root, params object[] steps) => Play(root, Array.Empty<string>(), steps);

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    sealed class Script(object[] steps) : TextReader
    {
        int next;

        public override string? ReadLine()
        {
            while (next < steps.Length)
            {
                var step = steps[next++];
                if (step is Action act) act();
                else return (string)step;
            }
            return null;
        }
    }

    /// <summary>The AI server stand-in, started on a free port; AiServerUrl is typed into the config.</summary>
    internal sealed class AiServer : IDisposable
    {
        readonly Process process;
        internal readonly string Url;

        internal AiServer(string root)
        {
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AiServer.dll")}\" --port {port}")
            {
                RedirectStandardOutput = true,
                WorkingDirectory = root,
            })!;
            // It says so once it listens; its later lines are read and dropped.
            using var listening = new ManualResetEventSlim();
            process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) listening.Set(); };
            process.BeginOutputReadLine();
            listening.Wait(TimeSpan.FromSeconds(60));
            Set(root, ("General", "AiServerUrl", Url));
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
