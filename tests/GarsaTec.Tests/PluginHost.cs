using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            CreateWorld(batchMode, settings);
            Load();
        }

        protected void CreateWorld(bool batchMode, params string[] settings)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "garsatec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, Launch.PluginGuid + ".cfg"), settings);
            // The game starts a plug-in once a process; a test starts it again, so the server
            // sync of the last start goes first.
            typeof(RalsaLia.Networking.ServerConfigBridge).GetField("sync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            RalsaLia.Services.LightLodScheduler.SetEnabled(false);
            Terminal.commands.Clear();
            typeof(RalsaLia.Core.DiagnosticConsole).GetProperty("Registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ((System.Collections.IList)typeof(ServerSync.ConfigSync).GetField("Instances", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            StandInHost.CreateWorld(batchMode);
        }

        protected void Load()
        {
            StandInHost.LoadPlugins(typeof(Launch).Assembly);
            Plugin = (Launch)StandInHost.Plugins[0];
            var logger = (ManualLogSource)typeof(BaseUnityPlugin).GetProperty("Logger", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);
            logger.LogEvent += (_, e) => Log.Add("[" + e.Level + "] " + e.Data);
        }

        public void Dispose() => StandInHost.Stop();

        protected const string Diagnostics = "[9 Diagnostics]\nRuntime Statistics = true";
        protected const string ConservativeOff = "[0 General]\nConservative Mode = false";

        /// <summary>The one object of this kind that the world holds.</summary>
        protected static T Spawned<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>()[0];

        /// <summary>True while Harmony lists the plug-in as an owner of the method.</summary>
        protected static bool Patched(Type type, string method) =>
            HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(type, method))?.Owners.Contains(Launch.PluginGuid) == true;
    }
}
