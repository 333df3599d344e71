// Stand-in for the BepInEx 5 loader's plug-in API (BepInEx, BepInEx.Configuration,
// BepInEx.Logging): the plug-in base, its config file in BepInEx's "[Section]" / "Key = Value"
// text form, entries with change events, logging to a line sink, and the paths. It is not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = string.Empty;
        public static string ConfigPath { get; set; } = string.Empty;
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        /// <summary>Every bound entry, as a config manager lists them.</summary>
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        /// <summary>Reads the file if there is one; a missing file leaves every entry at its default.</summary>
        public ConfigFile(string configPath)
        {
            // Unlike BepInEx, this stub only reads the file and never writes it, either on Bind or
            // when a value changes.
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _fileValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue(section + "\n" + key, out string text)) entry.SetSerializedValue(text);
            Entries.Add(entry);
            return entry;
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>Clamps a value into [min, max].</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            return _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        }
    }

    /// <summary>Kept for the config manager's list; values outside it are let through, as the plug-in's colour parser needs.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>
        /// BepInEx instead returns the list's first value for a value not in the list.
        /// </summary>
        public override object Clamp(object value) => value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        /// <summary>Sets the value from its text form; text that does not convert is ignored.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key)
        {
            _description = description;
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T ClampValue(T value)
        {
            return _description?.AcceptableValues == null ? value : (T)_description.AcceptableValues.Clamp(value);
        }

        /// <summary>
        /// Unlike BepInEx, which logs a warning, failed conversions vanish silently.
        /// Convert.ChangeType also cannot produce enums, and the InvalidCastException it throws for
        /// them is not caught.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Where each line goes; the host tags it with its player.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Sink($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Sink($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Sink($"[Error  :{SourceName}] {data}");
    }
}
