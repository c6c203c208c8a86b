/*
 * Holds one ConfigSync for the plugin, created lazily on the first Initialize call and reused on
 * every later call. The sync requires the mod on clients and enforces a minimum version.
 */
using System;
using ServerSync;

namespace RalsaLia.Networking
{
    /// <summary>Creates and holds the single ServerSync instance used for the
    /// optimizer's server-locked configuration.</summary>
    internal static class ServerConfigBridge
    {
        private static ConfigSync sync;

        internal static ConfigSync Initialize()
        {
            // Repeat calls return the same instance, so settings are never split across two sync
            // objects.
            if (sync != null) return sync;
            ConfigSync created = new ConfigSync(Launch.PluginGuid)
            {
                DisplayName = Launch.PluginName,
                CurrentVersion = Launch.PluginVersion,
                MinimumRequiredVersion = "0.2.11",
                ModRequired = true
            };
            sync = created;
            return created;
        }
        internal static void ReportRegistered(int count)
        {
            // Reporting before Initialize is treated as a usage error rather than ignored.
            if (sync == null) throw new InvalidOperationException("ServerSync not initialized");
            Launch.LogInfo("Bundled ServerSync: " + count + " BVO settings registered (including server lock), ModRequired=true, minimum version=" + sync.MinimumRequiredVersion + ".");
        }
    }
}
