// Plain stand-in for the BepInEx 5 plug-in loader (BepInEx.dll): the plug-in base class, its
// attributes, paths, the loaded-plug-in table, config files and log sources, as far as the
// plug-in uses them. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host may point it elsewhere. ConfigPath follows it.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>
    /// Base class of a plug-in. Like the loader's, its constructor reads [BepInPlugin] and opens
    /// config/&lt;GUID&gt;.cfg and a log source named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every started plug-in by GUID; the loader adds each one before its Awake.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; set; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
    }

    /// <summary>Writes "[Level: Source] message" lines to standard output and raises LogEvent.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace HarmonyLib
{
    /// <summary>The one HarmonyX call Lib.Harmony lacks, handed on to Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
