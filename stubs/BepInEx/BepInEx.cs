// Stand-in for the BepInEx plugin loader: the plugin attribute, the plugin base class with its settings
// (kept in memory) and its log, written to standard output as the loader's console shows it.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Named from the plugin's attribute, as the loader names them.
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
        /// <summary>
        /// A plugin class without a BepInPlugin attribute fails here with a NullReferenceException;
        /// BepInEx throws an InvalidOperationException naming the missing attribute.
        /// </summary>
        protected BaseUnityPlugin() { BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); Logger = new ManualLogSource(info.Name); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        // A second Bind of the same section and key returns the entry that the first made.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Any T is accepted here, while BepInEx's Bind throws for types its TOML converter
            // cannot handle.
            if (!m_entries.TryGetValue(section + "\n" + key, out ConfigEntryBase e)) m_entries[section + "\n" + key] = e = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)e;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigDescription description) { Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description) { m_value = defaultValue; }
        // A value outside the acceptable range is clamped into it; a change fires SettingChanged.
        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(value, m_value)) return;
                // Nothing is written to disk here; BepInEx saves the config file on each change
                // while SaveOnConfigSet is on, as it is by default.
                m_value = value; SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + SourceName + "] " + data);
    }
}
