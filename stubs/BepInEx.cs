// Stand-in for BepInEx 5: the BepInPlugin attribute, BaseUnityPlugin (Config, Logger), Paths.ConfigPath, the
// configuration file (ConfigFile / ConfigEntry<T>, a plain "[Section]" / "Key = Value" file) and ManualLogSource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // Folder of the plug-ins' .cfg files. Host side: settable.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // The config is <GUID>.cfg in Paths.ConfigPath; the log source is the plug-in's name.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        { this.file = file; Section = section; Key = key; this.value = value; Description = description; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        // Setting a different value saves the file.
        public T Value { get => value; set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; file.Save(); } }
    }

    public class ConfigFile
    {
        readonly string path;
        // The file's values by "section\nkey"; bound entries write theirs back, the others are kept as read.
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<(string section, string key, Func<string> text, string description)> entries = new List<(string, string, Func<string>, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0) stored[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        // A value already in the file wins over the default; a new entry is written with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out string text))
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T))); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            entries.Add((section, key, () => entry.Value.ToString(), description));
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (var e in entries) stored[e.section + "\n" + e.key] = e.text();
            var lines = new List<string>();
            foreach (var section in stored.GroupBy(s => s.Key.Split('\n')[0]))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var s in section)
                {
                    string key = s.Key.Split('\n')[1], description = entries.FirstOrDefault(e => e.section == section.Key && e.key == key).description;
                    lines.Add("");
                    if (description != null) lines.Add("## " + description);
                    lines.Add(key + " = " + s.Value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Where every log line goes ("[Info   :Source] text"). Host side: replace to capture.
        public static Action<string> Sink = Console.WriteLine;
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Sink?.Invoke($"[{level,-7}:{source}] {data}");
    }
}
