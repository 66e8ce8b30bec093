// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its config
// file and log, and the config file itself (read if present, written on a new Bind and on a
// change). Also the one Harmony member the loader's Harmony has and Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute parses it into a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        /// <summary>
        /// The GUID is ignored here; BepInEx keeps it and does not load the marked plug-in when the
        /// named one is present.
        /// </summary>
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder: BepInEx/config under the current folder, unless the host sets another.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source) => m_source = source;

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{m_source}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{m_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string Section, string Key), string> m_saved = new();
        private readonly List<ConfigEntryBase> m_entries = new();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
                    m_saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Gives the saved value, or the default, held inside the description's range.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Every Bind here adds a new entry; BepInEx returns the entry already bound under the
            // same section and key, and throws if its type differs.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_saved.TryGetValue((section, key), out var text))
            {
                try { entry.SetQuietly(entry.Parse(text)); }
                catch (FormatException) { }
            }
            m_entries.Add(entry);
            // Saves on every Bind whatever SaveOnConfigSet says; BepInEx saves here only when it
            // is set.
            Save();
            return entry;
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Writes the bound entries, and keeps the file's unbound ones as they were.
        /// </summary>
        private void Save()
        {
            foreach (var entry in m_entries)
                m_saved[(entry.Section, entry.Key)] = entry.Text;
            var lines = new List<string>();
            // Only a "##" description line precedes each setting here; BepInEx also writes type,
            // default value and acceptable range comments.
            foreach (var group in m_saved.GroupBy(item => item.Key.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var item in group)
                {
                    if (m_entries.FirstOrDefault(entry => entry.Section == group.Key && entry.Key == item.Key.Key) is { } bound)
                        lines.Add("## " + bound.Description.Description);
                    lines.Add($"{item.Key.Key} = {item.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
            File.WriteAllLines(m_path, lines);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        /// <summary>
        /// There is no check that minValue is below maxValue here; BepInEx's constructor throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value) => m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected init; } = "";
        public string Key { get; protected init; } = "";
        public ConfigDescription Description { get; protected init; } = null!;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            m_value = Held(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                var held = Held(value);
                if (Equals(held, m_value)) return;
                m_value = held;
                m_file.Changed();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => m_value!; set => Value = (T)value; }

        internal T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal void SetQuietly(T value) => m_value = Held(value);
        private T Held(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>
        /// Removes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
