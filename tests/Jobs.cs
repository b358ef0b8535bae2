// One short test a job of shared/JOBS.md, through the plug-in as the example host joins it.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PlayerMimics;
using Xunit;

namespace Tests;

/// <summary>
/// Each test gets a root from World.Root, plays scripted steps with World.Play, then checks the
/// returned log and live state such as Harmony patches and HostServices.
/// </summary>
public class Jobs
{
    /// <summary>
    /// Counts methods in the game assembly (the one holding MaskedPlayerEnemy) whose Harmony patch
    /// owners include the plug-in's ID; patches made under other IDs are not counted.
    /// </summary>
    static int OurPatches() => Harmony.GetAllPatchedMethods()
        .Count(m => m.DeclaringType!.Assembly == typeof(MaskedPlayerEnemy).Assembly
                    && Harmony.GetPatchInfo(m).Owners.Contains("com.nordebex.PlayerMimics"));

    [Fact]
    public void Load()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        var log = World.Play(root, "quit");
        Assert.Contains("PlayerMimics 1.1.2 loaded", log);
        // Each static non-public ConfigEntryBase field of Cfg must match one uncommented "key =
        // value" line in the saved config file, so the two counts must agree.
        var settings = typeof(Cfg).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Count(f => f.FieldType.IsSubclassOf(typeof(ConfigEntryBase)));
        Assert.Equal(settings, File.ReadAllLines(World.ConfigPath(root)).Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.True(OurPatches() > 20);
        var host = HostServices.Instance.gameObject;
        Assert.NotNull(host.GetComponent<ConsentPopup>());
        Assert.NotNull(host.GetComponent<VoiceCapture>());
        Assert.NotNull(host.GetComponent<DebugTools>());
    }

    [Fact]
    public void LoadTurnedOff()
    {
        if (Fresh.Elsewhere()) return;
        var root = World.Root();
        World.Set(root, ("General", "Enabled", "false"));
        // Even after a landing and a spawn the plug-in must stay off: no patches and no
        // HostServices instance.
        Assert.Contains("PlayerMimics is turned off in its config", World.Play(root, "land", "spawn", "wait 2", "quit"));
        Assert.Equal(0, OurPatches());
        Assert.Null(HostServices.Instance);
    }
}
