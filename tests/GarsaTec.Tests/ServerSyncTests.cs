using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using RalsaLia;
using RalsaLia.Config;
using ServerSync;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>A server side and the plug-in as a client, joined by the stand-in network.</summary>
    public class ServerSyncTests : PluginHost
    {
        private ZNet clientNet;
        private ZNet serverNet;
        private OptimizerConfig server;

        /// <summary>
        /// minimumVersion is the lowest client version the server's ConfigSync accepts.
        /// </summary>
        private void StartBoth(string minimumVersion = "0.2.11")
        {
            Start();
            clientNet = ZNet.instance;
            clientNet.m_isServer = false;
            serverNet = new GameObject("server").AddComponent<ZNet>();
            var sync = new ConfigSync(Launch.PluginGuid) { DisplayName = Launch.PluginName, CurrentVersion = Launch.PluginVersion, MinimumRequiredVersion = minimumVersion, ModRequired = true };
            server = new OptimizerConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "server.cfg"), false), sync);
            // ZNet.instance is pointed back at the client after the server objects are built, so
            // code that reads it sees the client.
            ZNet.instance = clientNet;
            server.ConservativeMode.Value = false;
            server.ChebyshevNoAlloc.Value = false;
        }

        [Fact]
        public void JoiningTakesTheServersValuesAndTheLockPutsBackALocalChange()
        {
            StartBoth();
            clientNet.Connect(serverNet);
            // Two frames carry the handshake and the server's values.
            StandInHost.RunFrames(2);

            Assert.False(Launch.Settings.ConservativeMode.Value);
            // The server's Conservative Mode value of false makes the client install the
            // ArmorStand.Update patch.
            Assert.True(Patched(typeof(ArmorStand), "Update"));
            Launch.Settings.ChebyshevNoAlloc.Value = true;
            // While the server lock is on, the local write is put back at once.
            Assert.False(Launch.Settings.ChebyshevNoAlloc.Value);
            // The client's file keeps its own value; the server's values are not written to it.
            Assert.Contains("Conservative Mode = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, Launch.PluginGuid + ".cfg")));

            // Unlocking on the server lets the client's local change stand.
            server.ServerConfigurationLocked.Value = false;
            StandInHost.RunFrames(1);
            Launch.Settings.ChebyshevNoAlloc.Value = true;
            Assert.True(Launch.Settings.ChebyshevNoAlloc.Value);
        }

        [Fact]
        public void LeavingBringsBackTheClientsOwnValues()
        {
            StartBoth();
            clientNet.Connect(serverNet);
            StandInHost.RunFrames(2);

            // Disconnecting brings back the file's values and removes the patch that the server's
            // values had turned on.
            clientNet.Disconnect(clientNet.m_peers[0]);
            StandInHost.RunFrames(1);

            Assert.True(Launch.Settings.ConservativeMode.Value);
            Assert.True(Launch.Settings.ChebyshevNoAlloc.Value);
            Assert.False(Patched(typeof(ArmorStand), "Update"));
            Assert.Contains("Conservative Mode = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, Launch.PluginGuid + ".cfg")));
        }

        [Fact]
        public void AnOlderClientOrOneWithoutTheModIsRefusedAndTheLogSaysWhy()
        {
            // A minimum of 0.3.0 is above the client's 0.2.11, so the server refuses the client.
            StartBoth("0.3.0");
            var console = new StringWriter();
            var stdout = Console.Out;
            // The refusal messages go to Console.Out. The stream is captured here and put back in
            // finally, even if an assert fails.
            Console.SetOut(console);
            try
            {
                clientNet.Connect(serverNet);
                StandInHost.RunFrames(2);
                // A second client ZNet, which the message checked below reports as having no
                // GarsaTec. It ends with no peers.
                var bare = new GameObject("client without the mod").AddComponent<ZNet>();
                bare.m_isServer = false;
                bare.Connect(serverNet);
                StandInHost.RunFrames(2);
                Assert.Empty(bare.m_peers);
            }
            finally { Console.SetOut(stdout); }

            Assert.Empty(clientNet.m_peers);
            Assert.Empty(serverNet.m_peers);
            // Once refused, the client keeps its own Conservative Mode.
            Assert.True(Launch.Settings.ConservativeMode.Value);
            Assert.Contains("the client has GarsaTec 0.2.11, older than the server's minimum 0.3.0.", console.ToString());
            Assert.Contains("The server refused this client: the client has GarsaTec 0.2.11", console.ToString());
            Assert.Contains("the client does not have GarsaTec installed, and the server requires it.", console.ToString());
        }
    }
}
