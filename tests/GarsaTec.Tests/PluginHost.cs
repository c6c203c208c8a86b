using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using RalsaLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaTec.Tests
{
    /// <summary>
    /// Starts the plug-in the way example/ does, in a fresh BepInEx folder with the given
    /// settings, and records what it logs. Dispose unloads it and clears the world.
    /// </summary>
    public abstract class PluginHost : IDisposable
    {
        protected readonly List<string> Log = new List<string>();
        protected Launch Plugin;

        protected void Start(bool batchMode = false, params string[] settings)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "garsatec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, Launch.PluginGuid + ".cfg"), settings);
            StandInHost.CreateWorld(batchMode);
            StandInHost.LoadPlugins(typeof(Launch).Assembly);
            Plugin = (Launch)StandInHost.Plugins[0];
            var logger = (ManualLogSource)typeof(BaseUnityPlugin).GetProperty("Logger", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Plugin);
            logger.LogEvent += (_, e) => Log.Add("[" + e.Level + "] " + e.Data);
        }

        public void Dispose() => StandInHost.Stop();
    }
}
