// Stand-in for BepInEx, the plug-in loader (a host): its attributes, the plug-in base class and a
// small working config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped here; only GUID is kept, while BepInEx keeps all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>
        /// This is a plain settable field, so tests can point it at any folder; in BepInEx the
        /// loader sets the path.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _entries =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath))
            {
                string[] pair = line.Split('=', 2);
                if (line.StartsWith("[")) section = line.Trim().Trim('[', ']');
                else if (pair.Length == 2 && !line.StartsWith("#")) _fileValues[(section, pair[0].Trim())] = pair[1].Trim();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this);
            _entries.Add((section, key, configDescription.Description, () => entry.Value));
            entry.Value = _fileValues.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
            return entry;
        }

        /// <summary>
        /// Each entry is written as just a one-line description comment and its key, which is fewer
        /// comment lines than BepInEx writes.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, _entries.GroupBy(e => e.Section).SelectMany(section => section
                .SelectMany(e => new[] { "# " + e.Description, $"{e.Key} = {Text(e.Value())}" })
                .Prepend($"[{section.Key}]").Append("")));
        }

        private static string Text(object value) => value is bool ? value.ToString().ToLowerInvariant() : value.ToString();
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;

        internal ConfigEntry(ConfigFile file) => _file = file;

        public T Value
        {
            get;
            set
            {
                field = value;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values and tags are ignored here; BepInEx keeps both.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags) => Description = description;

        public string Description { get; }
    }
}
