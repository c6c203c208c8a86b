// Small working replacement for ServerSync's ConfigSync, which the bundled ServerSync copy lacks.
// Written from its callers (OptimizerConfig, ServerConfigBridge) and the locking entry's
// description. Compiled into the plug-in, as ServerSync is bundled.
//
// On the game's network (ZNet peers, ZRpc, ZPackage): a client sends its version when it
// connects; before the server lets it in (ZNet.RPC_PeerInfo) it refuses a client without the mod
// while ModRequired is set, or one older than MinimumRequiredVersion, and logs why. Otherwise the
// server sends its synced values and its lock, and sends them again when one changes. The client
// keeps its own values aside and takes the server's, and its settings file is not saved meanwhile;
// while the server's lock is on, a local change is put back to the server's value. When the
// client leaves, its own values come back.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerSync
{
    internal class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        private static readonly List<ConfigSync> Instances = new List<ConfigSync>();
        private static bool hooked;
        private readonly List<OwnConfigEntryBase> allConfigs = new List<OwnConfigEntryBase>();
        private readonly Dictionary<ZRpc, string> clientVersions = new Dictionary<ZRpc, string>();
        private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new Dictionary<OwnConfigEntryBase, string>();
        private OwnConfigEntryBase lockedConfig;
        private ZNet session;
        private bool applyingServerValues;
        /// <summary>The client's own settings file, not saved while it follows a server, and whether it saved before.</summary>
        private ConfigFile pausedFile;
        private bool pausedSave;

        /// <summary>True while this client follows a server.</summary>
        public bool IsFollowingServer { get; private set; }
        /// <summary>True while the server this client follows has its lock on.</summary>
        public bool IsLocked { get; private set; }

        public ConfigSync(string name)
        {
            Name = name;
            session = ZNet.instance;
            if (!hooked) Hook();
            hooked = true;
            Instances.Add(this);
        }

        private string Channel => "ServerSync " + Name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(synced);
            configEntry.SettingChanged += (_, __) => OnLocalChange(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            var synced = AddConfigEntry(lockingConfig);
            lockedConfig = synced;
            return synced;
        }

        /// <summary>Each config sync belongs to the session that was current when it was made, else to the first it sees.</summary>
        private bool Owns(ZNet net)
        {
            if (session == null) session = net;
            return session == net;
        }

        private static void Hook()
        {
            var harmony = new Harmony("ServerSync.ConfigSync");
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(AfterNewConnection)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.RPC_PeerInfo)), prefix: new HarmonyMethod(typeof(ConfigSync), nameof(BeforePeerInfo)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(AfterDisconnect)));
        }

        private static void AfterNewConnection(ZNet __instance, ZNetPeer peer)
        {
            foreach (var sync in Instances.ToArray())
            {
                if (!sync.Owns(__instance)) continue;
                peer.m_rpc.Register(sync.Channel, sync.Receive);
                if (__instance.IsServer()) continue;
                var package = new ZPackage();
                package.Write("version");
                package.Write(sync.CurrentVersion ?? "0.0.0");
                peer.m_rpc.Invoke(sync.Channel, package);
            }
        }

        /// <summary>Refuses a client before it enters the world, or sends it the server's values.</summary>
        private static bool BeforePeerInfo(ZNet __instance, ZRpc rpc)
        {
            foreach (var sync in Instances.ToArray())
            {
                if (!sync.Owns(__instance)) continue;
                string refusal = sync.CheckClient(rpc);
                if (refusal != null)
                {
                    Debug.LogWarning("[" + sync.DisplayName + "] Refused a client: " + refusal);
                    var package = new ZPackage();
                    package.Write("refused");
                    package.Write(refusal);
                    rpc.Invoke(sync.Channel, package);
                    var peer = __instance.GetPeer(rpc);
                    if (peer != null) __instance.Disconnect(peer);
                    return false;
                }
                rpc.Invoke(sync.Channel, sync.BuildValues());
            }
            return true;
        }

        private static void AfterDisconnect(ZNet __instance, ZNetPeer peer)
        {
            foreach (var sync in Instances.ToArray())
            {
                if (!sync.Owns(__instance)) continue;
                sync.clientVersions.Remove(peer.m_rpc);
                if (!__instance.IsServer()) sync.RestoreLocalValues();
            }
        }

        private string CheckClient(ZRpc rpc)
        {
            if (!clientVersions.TryGetValue(rpc, out var version))
                return ModRequired ? "the client does not have " + DisplayName + " installed, and the server requires it." : null;
            if (MinimumRequiredVersion != null && ParseVersion(version) < ParseVersion(MinimumRequiredVersion))
                return "the client has " + DisplayName + " " + version + ", older than the server's minimum " + MinimumRequiredVersion + ".";
            return null;
        }

        private static Version ParseVersion(string text) => Version.TryParse(text, out var v) ? v : new Version(0, 0);

        private ZPackage BuildValues()
        {
            var package = new ZPackage();
            package.Write("values");
            package.Write(allConfigs.Count);
            foreach (var entry in allConfigs)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }
            return package;
        }

        private void Receive(ZRpc rpc, ZPackage package)
        {
            switch (package.ReadString())
            {
                case "version":
                    clientVersions[rpc] = package.ReadString();
                    break;
                case "refused":
                    Debug.LogWarning("[" + DisplayName + "] The server refused this client: " + package.ReadString());
                    break;
                case "values":
                    ApplyServerValues(package);
                    break;
            }
        }

        private void ApplyServerValues(ZPackage package)
        {
            var received = new Dictionary<string, string>();
            for (int i = package.ReadInt(); i > 0; i--)
            {
                string id = package.ReadString() + "\n" + package.ReadString();
                received[id] = package.ReadString();
            }
            applyingServerValues = true;
            try
            {
                foreach (var entry in allConfigs)
                {
                    var config = entry.BaseConfig;
                    if (!entry.SynchronizedConfig || !received.TryGetValue(config.Definition.Section + "\n" + config.Definition.Key, out var value)) continue;
                    if (!IsFollowingServer) entry.LocalBaseValue = config.BoxedValue;
                    if (pausedFile == null) { pausedFile = config.ConfigFile; pausedSave = pausedFile.SaveOnConfigSet; pausedFile.SaveOnConfigSet = false; }
                    serverValues[entry] = value;
                    config.SetSerializedValue(value);
                }
                IsFollowingServer = true;
                IsLocked = lockedConfig != null && serverValues.TryGetValue(lockedConfig, out var locked) && bool.TryParse(locked, out var on) && on;
            }
            finally { applyingServerValues = false; }
        }

        private void RestoreLocalValues()
        {
            if (!IsFollowingServer) return;
            IsFollowingServer = false;
            IsLocked = false;
            serverValues.Clear();
            foreach (var entry in allConfigs)
            {
                if (entry.LocalBaseValue == null) continue;
                var value = entry.LocalBaseValue;
                entry.LocalBaseValue = null;
                entry.BaseConfig.BoxedValue = value;
            }
            if (pausedFile == null) return;
            pausedFile.SaveOnConfigSet = pausedSave;
            if (pausedSave) pausedFile.Save();
            pausedFile = null;
        }

        private void OnLocalChange(OwnConfigEntryBase entry)
        {
            if (applyingServerValues) return;
            var config = entry.BaseConfig;
            if (IsFollowingServer && IsLocked && serverValues.TryGetValue(entry, out var value) && config.GetSerializedValue() != value)
            {
                config.SetSerializedValue(value);
                return;
            }
            // On a server, a changed value goes to every client in the world.
            if (session == null || !session.IsServer()) return;
            var values = BuildValues();
            foreach (var peer in session.m_peers)
                if (peer.m_ready) peer.m_rpc.Invoke(Channel, values);
        }
    }
}
