// Stand-in for BepInEx, the plug-in loader: a small working replacement. ConfigFile.Bind reads and
// writes a real .cfg file under Paths.ConfigPath, keeps the value the file holds, clamps it to its
// AcceptableValueRange and writes the defaults the file lacks; ManualLogSource prints to the
// console; the chainloader puts a plug-in on a GameObject as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Info
        {
            get { return (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); }
        }

        protected ConfigFile Config
        {
            get { return _config ?? (_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"))); }
        }

        protected ManualLogSource Logger
        {
            get { return _logger ?? (_logger = new ManualLogSource(Info.Name)); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads a plug-in as the chainloader does: a GameObject of its own, kept through scene
        /// loads, with the plug-in on it, so Unity runs its Awake at once.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Unlike BepInEx, whose AcceptableValueRange constructor throws unless minValue is lower
        /// than maxValue, this stub takes any pair without a check.
        /// </summary>
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToString()
        {
            return "From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get { return _value; }
            set
            {
                object clamped = Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                // Setting Value here only clamps and stores it. It neither raises SettingChanged
                // nor saves the file, whereas BepInEx by default writes the config file again when
                // a bound entry changes.
                _value = (T)clamped;
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // BepInEx hands back the entry already bound for the same section and key. This stub
            // makes a new entry on every call, so binding one key twice keeps both entries and
            // writes the key twice.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default, as the loader does.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    if (entry.Description.AcceptableValues != null)
                        text.Append("# Acceptable value range: ").AppendLine(entry.Description.AcceptableValues.ToString());
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    text.Append(entry.Key).Append(" = ").AppendLine(Format(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// BepInEx ships a Harmony build with UnpatchSelf; the Lib.Harmony package names the same work
    /// UnpatchAll with the instance's own id, which this hands on to.
    /// </summary>
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
