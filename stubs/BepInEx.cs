// Stand-in for BepInEx, the mod loader that hands a plugin its logger and its .cfg file. Only the
// members that EqualInteriors and the example call; the config file is really read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>Reads the plugin's BepInPlugin attribute, as the loader does, for its logger and config.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The path is relative, so the file is created under the current working directory,
            // not in the game's BepInEx config folder as the loader uses.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// This prints straight to the console. BepInEx passes messages to its log listeners
        /// instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public string Description { get; } = description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        : ConfigEntryBase(file, definition, description)
    {
        private T value = defaultValue;

        public T Value
        {
            get => value;
            // This saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event. BepInEx ignores an unchanged value and saves through that
            // event.
            set { this.value = value; ConfigFile.Save(); }
        }

        // bool and string only; a value that does not parse keeps the default.
        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set
            {
                if (typeof(T) == typeof(string)) this.value = (T)(object)value;
                else if (bool.TryParse(value, out bool parsed)) this.value = (T)(object)parsed;
            }
        }
    }

    /// <summary>
    /// One .cfg file: "[Section]" headers, "Key = value" lines and "##" description comments.
    /// Values in the file that nothing has bound yet are kept, and written back on every save.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly OrderedDictionary<ConfigDefinition, string> unbound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    unbound[new ConfigDefinition(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (unbound.Remove(definition, out string text)) entry.Text = text;
            entries.Add(definition, entry);
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key) | unbound.Remove(key);

        /// <summary>
        /// Sections come out in order of first binding, with file-only values after the bound ones
        /// in their section, and with no header, type or default lines. BepInEx sorts sections by
        /// name and writes those comment lines.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var items = entries.Values.Select(e => (e.Definition, Value: e.Text, e.Description))
                .Concat(unbound.Select(u => (Definition: u.Key, u.Value, Description: (string)null)));
            foreach (var section in items.GroupBy(i => i.Definition.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var item in section)
                {
                    if (item.Description != null)
                        lines.AddRange(item.Description.Split('\n').Select(d => "## " + d));
                    lines.Add($"{item.Definition.Key} = {item.Value}");
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }
}
