using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ServerSync;

namespace RalsaLia.Networking
{
    /// <summary>
    /// Thin adapter over the bundled ServerSync config lock. A single ConfigSync instance is created on first use
    /// and requires the same plugin version on both peers.
    /// </summary>
    internal static class ServerConfigBridge
    {
        private static ConfigSync sync;

        internal static ConfigSync Initialize()
        {
            // Repeated calls return the same instance, so there is one ConfigSync per process.
            // Current and minimum version are equal, so peers must run exactly this version.
            if (sync != null) return sync;
            var created = new ConfigSync(Launch.PluginGuid) { DisplayName = Launch.PluginName, CurrentVersion = Launch.PluginVersion, MinimumRequiredVersion = Launch.PluginVersion, ModRequired = true };
            sync = created;
            return created;
        }

        internal static void ReportRegistered(int count)
        {
            // Must not be called before Initialize.
            if (sync == null) throw new InvalidOperationException("ServerSync not initialized");
            Launch.LogInfo("Bundled ServerSync: " + count + " BVO settings registered (including server lock), ModRequired=true, minimum version=" + Launch.PluginVersion + ".");
        }
    }
}
