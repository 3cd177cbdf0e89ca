// Stand-in for the BepInEx mod loader (IL2CPP flavour): the plugin attribute, the plugin base
// class, the logger and the configuration file. Written from the plug-in's calls; the host in
// example/ plays the loader's part and sets Log and Config before calling Load().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public BepInPlugin(string guid, string name, string version) => GUID = guid;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; set; }
        public ConfigFile Config { get; set; }

        public abstract void Load();

        /// <summary>Adds the component to a hidden object that lives as long as the game.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            var holder = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) =>
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }

        internal ConfigEntry(T defaultValue) => Value = defaultValue;

        internal string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An ini-like file: [Section], "Key = value", with the description as a comment above each
    /// setting. Values in the file win over the defaults; the file is rewritten after each Bind so
    /// that it lists every setting.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> _entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group)
                {
                    w.WriteLine("## " + e.Description);
                    w.WriteLine($"{e.Key} = {e.Value()}");
                    w.WriteLine();
                }
            }
        }
    }
}
