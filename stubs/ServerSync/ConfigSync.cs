// Stand-in for the ServerSync settings-sync library: it keeps the entries it is given; with one peer
// there is nothing to send.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;
        private readonly List<ConfigEntryBase> m_synced = new List<ConfigEntryBase>();
        private ConfigEntryBase m_lock;
        public ConfigSync(string name) { Name = name; }
        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) { m_lock = lockingConfig; }
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) { m_synced.Add(configEntry); return new SyncedConfigEntry<T>(configEntry); }
    }

    public sealed class SyncedConfigEntry<T>
    {
        public readonly ConfigEntry<T> SourceConfig;
        public bool SynchronizedConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
    }
}
