/*
 * Exercises the plugin's lifetime around its Harmony patches: the master switch and conservative
 * mode settings, patches by other owners on the same methods, other installed mods, unloading, and
 * a start that throws. Most checks count the patched methods owned by the plugin's GUID or read
 * single lines of its patch report. Several wait one host frame after a setting change, by which
 * point the checks expect the change to have taken effect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RalsaLia;
using RalsaLia.Compatibility;
using RalsaLia.Services;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Setting changes, foreign patches, other mods, unload and a failed start.</summary>
    public class LifecycleTests : PluginHost
    {
        /// <summary>
        /// Lists every method Harmony has patched whose owners include the plugin's GUID, taken as
        /// a list at call time.
        /// </summary>
        private static IEnumerable<MethodBase> Owned() =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Launch.PluginGuid)).ToList();

        /// <summary>
        /// Finds the one report line for a gate, matched by its name followed by a space and a bar;
        /// Single throws if there is none or more than one.
        /// </summary>
        private static string Line(string gate) => Launch.Instance.BuildDiagnosticPatchReport().Split('\n').Single(l => l.Trim().StartsWith(gate + " |")).Trim();

        /// <summary>
        /// An empty prefix, used as other owners' patch on the same methods.
        /// </summary>
        private static void Prefix() { }

        [Fact]
        public void TheMasterSwitchRemovesEveryPatchAndBringsThemBackWithFreshCaches()
        {
            Start();
            var stand = Spawned<ItemStand>();
            // One call runs before the switch is turned off, so the count is 1 going in.
            stand.UpdateVisual();
            // Turning the switch off removes every plugin patch by the next frame, and the report
            // shows 0 of 44.
            Launch.Settings.Enabled.Value = false;
            StandInHost.RunFrames(1);
            Assert.Empty(Owned());
            Assert.StartsWith("patches active=0/44,", Plugin.BuildDiagnosticPatchReport());

            Launch.Settings.Enabled.Value = true;
            StandInHost.RunFrames(1);
            Assert.Equal(21, Owned().Count());
            // Back on, the 21 default patches return with fresh caches: the first call runs,
            // bringing the count to 2, and the second, with nothing changed, is skipped.
            stand.UpdateVisual();
            stand.UpdateVisual();
            Assert.Equal(2, stand.m_visualUpdates);

            // Turning it off and on again before any frame runs leaves the cache in place, so the
            // next call is still skipped.
            Launch.Settings.Enabled.Value = false;
            Launch.Settings.Enabled.Value = true;
            StandInHost.RunFrames(1);
            stand.UpdateVisual();
            Assert.Equal(2, stand.m_visualUpdates);
        }

        [Fact]
        public void ConservativeModeOffInstallsItsGatesAndRetunesTheIntervals()
        {
            Start();
            Assert.Equal(5f, RuntimeTuning.VisualSafety);
            // Turning conservative mode off raises both safety intervals from 5 to 30 and adds 19
            // patches, from 21 to 40 of 44, though not the auto-stacking one.
            Launch.Settings.ConservativeMode.Value = false;
            StandInHost.RunFrames(1);
            Assert.Equal(30f, RuntimeTuning.VisualSafety);
            Assert.Equal(30f, RuntimeTuning.StaticVisualSafety);
            Assert.True(Patched(typeof(ArmorStand), "Update"));
            Assert.True(Patched(typeof(LightLod), "OnEnable"));
            Assert.False(Patched(typeof(ItemDrop), "AutoStackItems"));
            Assert.StartsWith("patches active=40/44,", Plugin.BuildDiagnosticPatchReport());
        }

        [Fact]
        public void AForeignOwnerSendsTheGateToTheGameAndAKnownOneDelegatesOrComposes()
        {
            Start();
            var foreign = new Harmony("x.y");
            var visual = AccessTools.Method(typeof(ArmorStand), "UpdateVisual");
            var prefix = new HarmonyMethod(typeof(LifecycleTests), nameof(Prefix));
            // A prefix from an unknown owner makes the plugin drop its gate on this method within
            // 61 seconds of frames, and the report names the owner.
            foreign.Patch(visual, prefix);
            StandInHost.RunFrames(61 * 60);
            Assert.False(Patched(typeof(ArmorStand), "UpdateVisual"));
            Assert.Equal("ArmorStand.UpdateVisual revision gate | disabled | ArmorStand.UpdateVisual | harmony owners: x.y | unaudited foreign Harmony owner x.y on ArmorStand.UpdateVisual", Line("ArmorStand.UpdateVisual revision gate"));

            foreign.UnpatchAll("x.y");
            // With known owners instead, the ArmorStand gate is delegated and counted, while the
            // station-range patch stays installed alongside the other prefix.
            var sibling = new Harmony(ModCompatibility.AbsoluteOverhaulGuid);
            sibling.Patch(visual, prefix);
            var rails = new Harmony(ModCompatibility.RuneRailsGuid);
            rails.Patch(AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange)), prefix);
            // After this setting change, one frame is enough for the report to show the new state.
            Launch.Settings.Diagnostics.Value = true;
            StandInHost.RunFrames(1);
            Assert.StartsWith("ArmorStand.UpdateVisual revision gate | delegated |", Line("ArmorStand.UpdateVisual revision gate"));
            Assert.Contains("delegated=1,", Plugin.BuildDiagnosticPatchReport());
            Assert.True(Patched(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange)));

            sibling.UnpatchAll(sibling.Id);
            rails.UnpatchAll(rails.Id);
            // With this setting off, a foreign prefix no longer takes the gate away.
            Launch.Settings.DisableOnForeignHarmonyPatches.Value = false;
            foreign.Patch(visual, prefix);
            StandInHost.RunFrames(1);
            Assert.True(Patched(typeof(ArmorStand), "UpdateVisual"));
            foreign.UnpatchAll("x.y");
        }

        [Fact]
        public void KnownModsChangeWhatIsDelegatedAndShowInTheReports()
        {
            // Mods are registered before Start: two extra brivovel keys with different letter
            // case, a performance mod with metadata, and an audio mod.
            Chainloader.PluginInfos["brivovel.z"] = new BepInEx.PluginInfo();
            Chainloader.PluginInfos["Brivovel.a"] = new BepInEx.PluginInfo();
            Chainloader.PluginInfos[ModCompatibility.ValheimPerformanceOverhaulGuid] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin(ModCompatibility.ValheimPerformanceOverhaulGuid, "Performance Overhaul", "1.0") };
            Chainloader.PluginInfos[ModCompatibility.AudioPatchGuid] = new BepInEx.PluginInfo();
            try
            {
                Start();
                // The inventory lists all three brivovel entries, this plugin included, in ordinal
                // order, where the capital B sorts first.
                Assert.Equal("installed=3 [Brivovel.a, brivovel.beldevio.GarsaTec, brivovel.z]", ModCompatibility.BuildBrivovelInventory());
                Assert.Contains("detectedProviders=1", ExternalVisualModCatalog.BuildDiagnosticReport());
                // With these mods present, the ZSFX idle gate is delegated rather than installed.
                Assert.StartsWith("ZSFX.CustomUpdate idle fast gate | delegated | ZSFX.CustomUpdate | ", Line("ZSFX.CustomUpdate idle fast gate"));
                Assert.False(Patched(typeof(ZSFX), nameof(ZSFX.CustomUpdate)));
                Assert.Contains("delegated=1,", Plugin.BuildDiagnosticPatchReport());
            }
            finally
            {
                // Chainloader.PluginInfos is static, so the entries are removed to keep them from
                // reaching later tests.
                Chainloader.PluginInfos.Remove("brivovel.z");
                Chainloader.PluginInfos.Remove("Brivovel.a");
                Chainloader.PluginInfos.Remove(ModCompatibility.ValheimPerformanceOverhaulGuid);
                Chainloader.PluginInfos.Remove(ModCompatibility.AudioPatchGuid);
            }
        }

        [Fact]
        public void CompatibilityPolicyBlocksVanillaCriticalTargetsButNotAutoStacking()
        {
            // Protected targets come with a non-empty reason. Teleport and server checks are
            // protected; auto-stacking and item stand visuals are not.
            Assert.True(CompatibilityPolicy.IsProtectedTarget(AccessTools.Method(typeof(Player), nameof(Player.IsTeleporting)), out var reason));
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.True(CompatibilityPolicy.IsProtectedTarget(AccessTools.Method(typeof(ZNet), nameof(ZNet.IsServer)), out _));
            Assert.False(CompatibilityPolicy.IsProtectedTarget(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems)), out _));
            Assert.False(CompatibilityPolicy.IsProtectedTarget(AccessTools.Method(typeof(ItemStand), nameof(ItemStand.UpdateVisual)), out _));
        }

        [Fact]
        public void UnloadingRemovesEveryPatchAndPutsBackWhatTheServicesChanged()
        {
            Start(false, ConservativeOff, "[7 Safe Advanced Optimizations]\nGrass Distance Ceiling = true");
            var clutter = Spawned<ClutterSystem>();
            // The clutter distance starts at 60. The light LOD is spawned while the plugin handles
            // lights, so it starts no coroutine of its own.
            clutter.m_distance = 60f;
            StandInHost.RunFrames(70);
            var lod = Spawned<LightLod>();
            Assert.Empty(lod.RunningCoroutines);

            // Destroying the plugin's object unloads it: its patches go, the clutter distance
            // returns to 60, and the game's UpdateLoop coroutine starts for the light.
            Object.Destroy(Plugin.gameObject);
            Assert.Empty(Owned());
            Assert.Equal(60f, clutter.m_distance);
            Assert.Equal(new[] { "UpdateLoop" }, lod.RunningCoroutines.ToArray());
        }

        [Fact]
        public void AStartThatThrowsRollsBackAndLeavesUpdateInert()
        {
            CreateWorld(false, ConservativeOff);
            var lights = LightLod.m_lights;
            // Nulling the light list makes Load throw; the finally block restores the list and
            // standard output whatever happens.
            LightLod.m_lights = null;
            var console = new System.IO.StringWriter();
            var stdout = System.Console.Out;
            // Standard output is captured so the error text written during rollback can be
            // checked.
            System.Console.SetOut(console);
            try { Load(); }
            finally { LightLod.m_lights = lights; System.Console.SetOut(stdout); }

            // After the rollback no plugin patch remains and the installer reports itself
            // unavailable. Toggling the master switch over two frames then installs nothing.
            Assert.Contains("[Error: GarsaTec] Fatal initialization error. Rolling back BVO and restoring vanilla dispatch: ", console.ToString());
            Assert.Empty(Owned());
            Assert.Equal("Patch installer unavailable (batch mode or initialization failure)", Plugin.BuildDiagnosticPatchReport());
            Launch.Settings.Enabled.Value = false;
            Launch.Settings.Enabled.Value = true;
            StandInHost.RunFrames(2);
            Assert.Empty(Owned());
        }
    }
}
