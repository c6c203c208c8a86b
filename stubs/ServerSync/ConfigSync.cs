// Small working replacement for ServerSync's ConfigSync, which the bundled ServerSync copy lacks:
// it holds the plug-in's synced entries and its locking entry. Written from its callers
// (OptimizerConfig, ServerConfigBridge). Compiled into the plug-in, as ServerSync is bundled.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    internal class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> allConfigs = new List<OwnConfigEntryBase>();
        private OwnConfigEntryBase lockedConfig;

        public ConfigSync(string name) { Name = name; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            lockedConfig = AddConfigEntry(lockingConfig);
            return (SyncedConfigEntry<T>)lockedConfig;
        }
    }
}
