// Stand-in for BepInEx 5 (the mod loader): plug-in metadata, its logger and its configuration file.
// Not BepInEx: written from the plug-in's calls; the file format is a plain "[Section]" / "Key = value" list.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' configuration files (BepInEx/config).</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            File = file; Section = section; Key = key; this.value = value; Description = description;
        }
        public T Value
        {
            get => value;
            set
            {
                // A changed value raises no SettingChanged event in this stub, unlike BepInEx.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }
        internal override string Text => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void Read(string text)
        {
            try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
            catch (Exception error) when (error is FormatException || error is NotSupportedException || error.InnerException is FormatException) { }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Binding a section and key that is already bound adds a second entry in this stub.
        /// BepInEx instead returns the existing entry, and throws if the type differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue(section + "\n" + key, out string text)) entry.Read(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the values it holds.</summary>
        public void Reload()
        {
            stored.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            foreach (ConfigEntryBase entry in entries)
                if (stored.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.Read(text);
        }

        /// <summary>
        /// This stub writes only bound entries, so it drops values read from the file under keys
        /// that nothing binds. BepInEx writes those orphaned entries back. This stub also leaves
        /// out the header and the setting-type and default-value comment lines that BepInEx writes.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description)) lines.Add("## " + entry.Description.Replace("\n", " "));
                    lines.Add(entry.Key + " = " + entry.Text);
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
