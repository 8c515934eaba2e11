// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), the mod loader: plugin
// attributes, the plugin base with its logger and config file under StandIn.Game.Folder, and log
// lines on standard output. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are discarded here, while BepInEx keeps them as the dependency GUID and
        /// flags and its loader acts on them.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(StandIn.Game.Folder, "BepInEx", "config", info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        /// <summary>
        /// Writes straight to standard output, unlike BepInEx, which sends log events to its
        /// listeners, such as its console and log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + source + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning: " + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    // Read once when created; written whole, descriptions and defaults included, on every bind and set.
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    Console.WriteLine($"[Warning:   BepInEx] {section}.{key}: '{text}' is not a {typeof(T).Name}; using the default.");
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            // A second Bind of the same section and key adds another entry here and writes the key
            // twice, while BepInEx returns the entry it already holds.
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            text.AppendLine($"## Plugin GUID: {owner.GUID}");
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine().AppendLine("[" + section + "]");
                }
                text.AppendLine().AppendLine("## " + entry.Description);
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                text.AppendLine(entry.Key + " = " + ConfigEntryBase.Format(entry.BoxedValue));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultValue;
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; }

        internal static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            this.value = value;
        }

        internal override Type SettingType => typeof(T);
        internal override object BoxedValue => value;

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Save();
            }
        }
    }
}
