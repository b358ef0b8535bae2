// Stand-in for the mod loader's config: a real ini-like file; values typed into it are read, missing ones written with their description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        // Values read from the file that no Bind has claimed yet; they are written back as they were.
        readonly Dictionary<(string section, string key), string> unclaimed = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && eq > 0) unclaimed[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key again here makes a second entry that starts at its
        /// default and is written to the file twice; BepInEx instead returns the entry already
        /// bound, and it also rejects sections or keys that hold characters such as = or [.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (unclaimed.Remove((section, key), out var text)) entry.SetText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var w = new StringBuilder();
            // Sections are written in the order they were first bound, followed by sections that
            // only unclaimed values use; BepInEx sorts sections by name when it saves.
            foreach (var section in entries.Select(e => e.Section).Concat(unclaimed.Keys.Select(k => k.section)).Distinct())
            {
                w.Append($"[{section}]\n\n");
                foreach (var e in entries.Where(e => e.Section == section)) e.Write(w);
                foreach (var kv in unclaimed.Where(kv => kv.Key.section == section)) w.Append($"{kv.Key.key} = {kv.Value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, w.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile Owner;
        public ConfigDescription Description { get; }
        internal string Section { get; }
        internal string Key { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            Owner = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract void SetText(string text);
        internal abstract void Write(StringBuilder w);

        protected static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        readonly T defaultValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                Owner.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        // Text that doesn't parse leaves the default.
        internal override void SetText(string text)
        {
            try
            {
                value = Clamp(typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        internal override void Write(StringBuilder w)
        {
            foreach (var line in Description.Description.Split('\n')) w.Append($"## {line}\n");
            w.Append($"# Setting type: {typeof(T).Name}\n# Default value: {ToText(defaultValue)}\n");
            if (Description.AcceptableValues != null) w.Append($"# {Description.AcceptableValues}\n");
            w.Append($"{Key} = {ToText(value)}\n\n");
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not check that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }
}
