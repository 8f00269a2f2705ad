// Stand-in for the mod loader's BepInEx 5 API, which no registry here serves: a small working
// replacement with only the members the plugin calls. The config is BepInEx/config/<GUID>.cfg under
// the working directory, written back on each Bind and each set; the log goes to the console.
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
        public readonly string GUID, Name;

        /// <summary>
        /// The Version argument is dropped and no Version member is kept, unlike BepInEx, which
        /// stores it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        // section -> key -> saved text; keys that nothing binds are kept as the user saved them.
        readonly SortedDictionary<string, SortedDictionary<string, string>> _values =
            new SortedDictionary<string, SortedDictionary<string, string>>();
        readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) Set(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Returns the saved value when the file holds the key, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            _descriptions[section + "." + key] = configDescription.Description;
            var entry = new ConfigEntry<T>(this, section, key, configDescription.AcceptableValues);
            // Each call makes a new entry, and saved text that does not convert throws here;
            // BepInEx returns the entry already bound to that key and logs and ignores a value it
            // cannot parse.
            entry.Value = _values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }

        internal void Set(string section, string key, string text)
        {
            if (!_values.TryGetValue(section, out var keys)) _values[section] = keys = new SortedDictionary<string, string>();
            keys[key] = text;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _values)
            {
                sb.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var kv in section.Value)
                {
                    // Only the description is written, while BepInEx also writes the setting's
                    // type, default value and acceptable range as comment lines.
                    if (_descriptions.TryGetValue(section.Key + "." + kv.Key, out var d)) sb.AppendLine("## " + d);
                    sb.AppendLine(kv.Key + " = " + kv.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        readonly string _section, _key;
        readonly AcceptableValueBase _acceptable;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, AcceptableValueBase acceptable) =>
            (_file, _section, _key, _acceptable) = (file, section, key, acceptable);

        // Clamped into its acceptable range, then saved to the file.
        public T Value
        {
            get => _value;
            set
            {
                _value = _acceptable == null ? value : (T)_acceptable.Clamp(value);
                _file.Set(_section, _key, Convert.ToString(_value, CultureInfo.InvariantCulture));
                _file.Save();
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        /// <summary>
        /// Min is not checked against max here, unlike BepInEx, which throws an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}
