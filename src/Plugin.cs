/*
 * Starts the mod under BepInEx by binding the config and installing the network prefab setup. Only
 * when the config enables the mod does it apply every Harmony patch in the assembly and create a
 * hidden, persistent object that carries the mod's runtime components. The mods listed as soft
 * dependencies affect only load order, and the plugin loads without them.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Player mimics: masked enemies disguised as the crew. Server
/// authoritative; every client sees the same mimics.
/// </summary>
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("BetterEmotes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("BestEmotes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.TooManyEmotes", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.elitemastereric.coroner", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("com.nordebex.PlayerMimics", "PlayerMimics", "1.1.2")]
[BepInProcess("Lethal Company.exe")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Folder for captured mimic voice sample dumps.
    /// </summary>
    internal static string AudioDumpDir =>
        Path.Combine(Paths.BepInExRootPath, "PlayerMimics", "audio");

    private void Awake()
    {
        Log = Logger;
        Cfg.Bind(Config);

        // This runs before the enabled check, so the network object is registered and spawned even
        // when the mod is turned off.
        ModNetworkSetup.Install();

        if (!Cfg.Enabled.Value)
        {
            Log.LogInfo("PlayerMimics is turned off in its config");
            return;
        }

        Harmony harmony = new("com.nordebex.PlayerMimics");
        harmony.PatchAll(typeof(Plugin).Assembly);
        TooManyEmotesCompat.Patch(harmony);
        CoronerCompat.Init();

        // HideAndDontSave together with DontDestroyOnLoad keeps these components alive across
        // scene loads.
        GameObject host = new("PlayerMimics") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(host);
        host.AddComponent<HostServices>();
        host.AddComponent<ConsentPopup>();
        host.AddComponent<VoiceCapture>();
        host.AddComponent<DebugTools>();

        Log.LogInfo("PlayerMimics 1.1.2 loaded");
    }
}
