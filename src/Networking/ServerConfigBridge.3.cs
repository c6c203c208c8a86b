/*
 * Creates the plugin's single ServerSync ConfigSync on the first call and returns that same
 * instance on later calls. It is built with ModRequired set and the minimum version equal to the
 * current one.
 */
using RalsaLia.Compatibility;
using RalsaLia.Core;
using ServerSync;

namespace RalsaLia.Networking
{
    internal static class ServerConfigBridge
    {
        private static ConfigSync sync;

        internal static ConfigSync Initialize()
        {
            if (sync != null) return sync;
            sync = new ConfigSync(Launch.PluginGuid)
            {
                DisplayName = Launch.PluginName,
                CurrentVersion = Launch.PluginVersion,
                MinimumRequiredVersion = Launch.PluginVersion,
                ModRequired = true
            };
            return sync;
        }

        internal static void ReportRegistered(int count)
        {
            // Throws if Initialize has not run yet; the count it logs appears only while
            // diagnostics is on.
            if (sync == null) throw new System.InvalidOperationException("ServerSync not initialized");
            Launch.LogInfo("Bundled ServerSync: " + count + " BVO settings registered (including server lock), ModRequired=true, minimum version=" + Launch.PluginVersion + ".");
        }
    }
}
