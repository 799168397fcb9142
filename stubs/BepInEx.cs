// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, a config file
// of "key = value" lines under [Section] headers, and a log source that writes to the console.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        // Values by section and key, as read from the file and as set since.
        private readonly SortedDictionary<string, SortedDictionary<string, string>> values = new SortedDictionary<string, SortedDictionary<string, string>>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf(" = ", StringComparison.Ordinal);
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (equals > 0)
                    Values(section)[line.Substring(0, equals)] = line.Substring(equals + 3);
            }
        }

        /// <summary>
        /// Binding the same key again gives the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue(section + "\n" + key, out object entry))
            {
                T value = defaultValue;
                try
                {
                    if (Values(section).TryGetValue(key, out string text))
                        value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value is replaced by the default, as BepInEx does.
                }
                entry = new ConfigEntry<T>(this, section, key, value);
                entries[section + "\n" + key] = entry;
                // Like BepInEx, binding writes the file, so every setting shows in it.
                Set(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return (ConfigEntry<T>)entry;
        }

        internal void Set(string section, string key, string value)
        {
            Values(section)[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.SelectMany(pair => new[] { "[" + pair.Key + "]" }
                .Concat(pair.Value.Select(item => item.Key + " = " + item.Value)).Concat(new[] { "" })));
        }

        private SortedDictionary<string, string> Values(string section)
        {
            if (!values.TryGetValue(section, out SortedDictionary<string, string> keys))
                values[section] = keys = new SortedDictionary<string, string>();
            return keys;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string section;
        private readonly string key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.value = value;
        }

        /// <summary>
        /// Setting the value writes the file at once, so a failed write throws here.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                file.Set(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
                this.value = value;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogWarning(object data)
        {
            Console.WriteLine($"[Warning:{sourceName}] {data}");
        }
    }
}
