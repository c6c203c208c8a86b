/*
 * Runs the plugin's diagnostics through the console the way the game would, capturing only the
 * lines each command prints, and reads the report files whose paths those lines give. The tests
 * cover the periodic 30-second logs, one-off reports, timed recording sessions, help text and
 * rejected input.
 */
using System.IO;
using System.Linq;
using BepInEx;
using RalsaLia.Core;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Periodic logs and the bco_diag console command, typed as the game's console runs it.</summary>
    public class DiagnosticsTests : PluginHost
    {
        /// <summary>
        /// Config text that turns on runtime statistics and performance sampling, passed to Start
        /// like the other option strings.
        /// </summary>
        private const string DiagnosticsOn = "[9 Diagnostics]\nRuntime Statistics = true\nPerformance Samples = true";

        private string Type(string line)
        {
            // Taking the output count first lets the method return only what this command printed,
            // one entry per line.
            int before = StandInHost.Console.m_output.Count;
            StandInHost.Console.TryRunCommand(line);
            return string.Join("\n", StandInHost.Console.m_output.Skip(before));
        }

        private static string Report(string printed)
        {
            Assert.StartsWith("BCO report saved: ", printed);
            // The file path is everything after the 18-character prefix, trimmed of surrounding
            // whitespace.
            return File.ReadAllText(printed.Substring("BCO report saved: ".Length).Trim());
        }

        [Fact]
        public void PeriodicLogCountsWhatGameObjectsRaisedSinceTheLastLog()
        {
            Start(false, DiagnosticsOn);
            var stand = Object.FindObjectsOfType<ItemStand>()[0];
            // The second of two unchanged calls is skipped. One skip in the 30-second window logs
            // as 1 at 1/30 ≈ 0.03 per second, and 31 × 60 frames give the window time to close.
            stand.UpdateVisual();
            stand.UpdateVisual();
            StandInHost.RunFrames(31 * 60);

            Assert.Contains(Log, l => l.StartsWith("[Debug] [stats] window=30.0s") && l.Contains("ItemStandVisualSkips=1 (0.03/s)"));
            Assert.Contains(Log, l => l.StartsWith("[Debug] [performance] samples=") && l.Contains("avgFrameMs=16.67"));
            Assert.Contains(Log, l => l.StartsWith("[Debug] [patches] patches active=21/44"));
            Assert.Contains(Log, l => l == "[Debug] [brivovel] installed=1 [brivovel.beldevio.GarsaTec]");

            // Counts restart at each log, so the next window, with no calls, reports 0.
            Log.Clear();
            StandInHost.RunFrames(30 * 60);
            Assert.Contains(Log, l => l.StartsWith("[Debug] [stats]") && l.Contains("ItemStandVisualSkips=0 (0/s)"));
        }

        [Fact]
        public void InstantReportsAreSavedWithTheirSections()
        {
            Start();
            Assert.True(DiagnosticConsole.Registered);

            var snapshot = Report(Type("bco_diag"));
            Assert.Contains("mode=snapshot", snapshot);
            Assert.Contains("version=0.2.11", snapshot);
            Assert.Contains("cfg.ConservativeMode=True", snapshot);
            Assert.Contains("[optimization_counters]\ncumulative, ArmorStandVisualSkips=", snapshot);
            Assert.Contains("[patch_ownership]\npatches active=21/44", snapshot);
            // Substring(18) drops the same 18-character prefix, leaving a path under the
            // BCO_Diagnostics folder.
            Assert.StartsWith(Path.Combine(Paths.BepInExRootPath, "BCO_Diagnostics", "BCO_snapshot_"), Type("bco_diag snapshot").Substring(18));

            var methods = Report(Type("bco_diag methods"));
            Assert.Contains("ClutterSystem.LateUpdate | ", methods);
            Assert.Contains("[scene_registry_snapshot]", methods);
            Assert.Contains("pieceRegistry=1", methods);

            // A material with a shader that was built as unsupported and a name starting with
            // ShadowPerson counts in both totals.
            new Material(new Shader("Hidden/Missing", false)) { name = "ShadowPerson_mat" };
            var materials = Report(Type("bco_diag materials"));
            Assert.Contains("unsupportedShaderCount=1", materials);
            Assert.Contains("shadowPersonUnsupportedShader=1", materials);
        }

        [Fact]
        public void SessionsRecordUntilStopOrTheirTimeAndTheFullOneAddsItsSections()
        {
            Start();
            // Requested times are clamped: 5 s becomes 10 here and 500 becomes 180 below, and a
            // second session is refused while one runs.
            Assert.StartsWith("BCO standard recording for 10 seconds.", Type("bco_diag start 5"));
            Assert.Equal("A diagnostic session is already running; use bco_diag stop.", Type("bco_diag full"));
            Assert.True(RuntimeStats.Enabled);
            // Statistics are on only while the session runs: 120 frames record 119 portal skips
            // and one 60-frame performance sample, and stopping turns statistics off again.
            StandInHost.RunFrames(120);
            var session = Report(Type("bco_diag stop"));
            Assert.Contains("mode=session", session);
            Assert.Contains("PortalVisualSkips=119 ", session);
            Assert.Contains("samples=1, frames=60", session);
            Assert.False(RuntimeStats.Enabled);

            Assert.StartsWith("BCO FULL recording for 180 seconds.", Type("bco_diag full 500"));
            // A full session ends on its own after its 180 s and writes exactly one BCO_full file.
            StandInHost.RunFrames(181 * 60);
            Assert.False(DiagnosticConsole.SessionActive);
            var full = File.ReadAllText(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "BCO_Diagnostics"), "BCO_full_*.txt").Single());
            Assert.Contains("BCO.LightLodScheduler calls=", full);
            Assert.Contains("[scene_registries_at_start]", full);
            Assert.Contains("[scene_registries_at_end]", full);
            Assert.Contains("[method_triage_and_harmony]", full);
            Assert.Contains("[material_incident_scan]", full);
        }

        [Fact]
        public void HelpAndBadInputPrintTheirLines()
        {
            Start();
            // Help prints seven lines, and the last one says where the files go.
            var help = Type("bco_diag help").Split('\n');
            Assert.Equal(7, help.Length);
            Assert.Equal("Files: BepInEx/BCO_Diagnostics/*.txt (local client only).", help[6]);
            Assert.Equal("Invalid seconds. Example: bco_diag start 60", Type("bco_diag start abc"));
            Assert.Equal("Invalid seconds. Example: bco_diag start 60", Type("bco_diag full NaN"));
            Assert.Equal("No diagnostic session is running.", Type("bco_diag stop"));
            Assert.Equal("Unknown option. Use: bco_diag help", Type("bco_diag xyz"));
        }
    }
}
