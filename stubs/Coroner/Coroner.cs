// Stand-in for the optional death-report plug-in: it keeps registered causes of death and their language lines, and prints a player's cause of death.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BepInEx;
using GameNetcodeStuff;

namespace Coroner
{
    [BepInPlugin("com.elitemastereric.coroner", "Coroner", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        public LanguageHandler LanguageHandler;
        public LanguageHandler FallbackLanguageHandler;

        void Awake()
        {
            Instance = this;
            LanguageHandler = new LanguageHandler();
            FallbackLanguageHandler = new LanguageHandler();
        }
    }

    public class LanguageHandler
    {
        readonly Dictionary<string, List<string>> lines = new();

        // Reads <base><strings><TAG text="..."/>...</strings></base>; without append the old lines are dropped.
        public void PopulateLanguageData(XDocument doc, bool append)
        {
            if (!append) lines.Clear();
            foreach (var e in doc.Root.Element("strings").Elements())
            {
                if (!lines.TryGetValue(e.Name.LocalName, out var list)) lines[e.Name.LocalName] = list = new List<string>();
                list.Add((string)e.Attribute("text"));
            }
        }

        internal string RandomLine(string tag) =>
            lines.TryGetValue(tag, out var list) && list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
    }

    public struct AdvancedCauseOfDeath
    {
        public static readonly Dictionary<string, AdvancedCauseOfDeath> Registry = new();

        public string Key { get; }

        internal AdvancedCauseOfDeath(string key) => Key = key;
    }

    public static class API
    {
        public static bool IsRegistered(string key) => AdvancedCauseOfDeath.Registry.ContainsKey(key);

        public static AdvancedCauseOfDeath Register(string key) => AdvancedCauseOfDeath.Registry[key] = new AdvancedCauseOfDeath(key);

        public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath? causeOfDeath)
        {
            // This stub only prints the line at once and keeps nothing, while Coroner itself
            // stores the cause so that it can show it in its end-of-round report.
            string key = causeOfDeath.Value.Key;
            string line = Plugin.Instance.LanguageHandler.RandomLine(key) ?? Plugin.Instance.FallbackLanguageHandler.RandomLine(key) ?? key;
            Console.Out.WriteLine($"[Coroner] {player.playerUsername} died: {line}");
        }
    }
}
