/*
 * Entry point of the add-on: Awake builds the server-synced settings, applies runtime tuning, and
 * installs every patch group through one shared PatchInstaller. Headless batch-mode processes
 * install only the dedicated render-mesh gate. Update later re-runs RefreshAll and the dormancy
 * refresh when a setting changes or the recheck timer expires. It also ticks the per-frame
 * schedulers and distance services, and drives optional diagnostics. If initialization fails, or
 * when the plugin is destroyed, ShutdownSubsystems puts back the values the services wrote, and
 * UnpatchSelf removes every Harmony patch registered under PluginGuid.
 */
using System;
using RalsaLia.Compatibility;
using RalsaLia.Core;
using RalsaLia.Config;
using RalsaLia.Networking;
using RalsaLia.Patches;
using RalsaLia.Patches.ArmorStandOptimizations;
using RalsaLia.Patches.CookingStationOptimizations;
using RalsaLia.Patches.CraftingStationOptimizations;
using RalsaLia.Patches.EffectFadeOptimizations;
using RalsaLia.Patches.FireplaceOptimizations;
using RalsaLia.Patches.ItemStandOptimizations;
using RalsaLia.Patches.LightFlickerOptimizations;
using RalsaLia.Patches.LightLodOptimizations;
using RalsaLia.Patches.MaterialFaderOptimizations;
using RalsaLia.Patches.PieceOptimizations;
using RalsaLia.Patches.PrivateAreaOptimizations;
using RalsaLia.Patches.SmelterOptimizations;
using RalsaLia.Patches.SmokeRendererOptimizations;
using RalsaLia.Patches.StationExtensionOptimizations;
using RalsaLia.Patches.TeleportWorldOptimizations;
using RalsaLia.Patches.VagonOptimizations;
using RalsaLia.Patches.VisEquipmentOptimizations;
using RalsaLia.Patches.WindmillOptimizations;
using RalsaLia.Patches.ZSFXOptimizations;
using RalsaLia.Patches.LineConnectOptimizations;
using RalsaLia.Services;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ModCompatibility.BetterBuildGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Fire.FiresGhettoNetworkMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.ValheimCommunityPatch", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModCompatibility.RuneRailsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModCompatibility.CharacterCustomizationGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModCompatibility.AbsoluteOverhaulGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModCompatibility.MonsterMayhemGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Launch : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id and the ServerSync id, so UnpatchSelf and
        /// server sync both key on this one string.
        /// </summary>
        public const string PluginGuid = "brivovel.beldevio.GarsaTec";
        public const string PluginName = "GarsaTec";
        public const string PluginVersion = "0.2.11";

        /// <summary>
        /// Set first in Awake and cleared in OnDestroy; the static log helpers do nothing while it
        /// is null.
        /// </summary>
        internal static Launch Instance;
        internal static OptimizerConfig Settings;

        private Harmony harmony;
        private PatchInstaller patchInstaller;
        /// <summary>
        /// Unscaled time at which Update next calls RefreshAll, whether or not any setting changed.
        /// </summary>
        private float nextCompatibilityCheck;
        private float nextStatsLog;
        /// <summary>
        /// Set by the config event and consumed in Update, so several changes in one frame cause a
        /// single refresh on the main thread.
        /// </summary>
        private bool refreshRequested;
        /// <summary>
        /// Last applied diagnostics state, so Update resets stats only when the state flips, not on
        /// every frame.
        /// </summary>
        private bool lastDiagnostics;
        /// <summary>
        /// Only true after a successful Awake; Update does nothing while it is false, including
        /// after a failed start.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Throttles retries of console command registration to one attempt every 2 seconds until
        /// it succeeds.
        /// </summary>
        private float nextDiagCommandRegister;

        private void Awake()
        {
            Instance = this;
            try
            {
                // Initialize returns the one shared ConfigSync, so every setting built here is
                // registered for server locking.
                Settings = new OptimizerConfig(Config, ServerConfigBridge.Initialize());
                // Tuning is read from the settings before any patch is installed, and again before
                // every later RefreshAll.
                RuntimeTuning.Refresh(Settings);
                RuntimeStats.Enabled = Settings.Diagnostics.Value;
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                lastDiagnostics = RuntimeStats.Enabled;
                // The handler only raises a flag, so the real refresh work never runs inside the
                // config event.
                Config.SettingChanged += OnSettingChanged;

                LogInfo("GarsaTec " + PluginVersion + " starting (publicized fast-path build).");
                LogInfo("assembly_valheim runtime MVID: " + RuntimeAssemblyInfo.CurrentValheimMvid + ", identity: " + RuntimeAssemblyInfo.AssemblyIdentity + " (diagnostic only; patch compatibility is not MVID/version-gated).");
                LogInfo("Conservative Mode=" + Settings.ConservativeMode.Value + ". Non-equivalent scheduling/throttling/full-render-loop optimizations are " + (Settings.ConservativeMode.Value ? "disabled" : "allowed by their individual toggles") + ".");
                if (Application.isBatchMode)
                {
                    // Headless servers only get the render-call gate.
                    harmony = new Harmony(PluginGuid);
                    patchInstaller = new PatchInstaller(harmony, Settings);
                    DedicatedRenderMeshPatches.Install(patchInstaller);
                    // Batch mode still schedules periodic RefreshAll calls, which Update performs
                    // without the client-only services.
                    nextCompatibilityCheck = Time.unscaledTime + Settings.CompatibilityRecheckSeconds.Value;
                    LogInfo("Dedicated/batch mode: headless render-only gate evaluated; no client presentation or RPC/ZDO patches.");
                    // The early return skips every client patch group and the diagnostic console
                    // registration.
                    initialized = true;
                    return;
                }
                LogInfo("[graphics] api=" + SystemInfo.graphicsDeviceType + ", instancing=" + SystemInfo.supportsInstancing + ", unity=" + Application.unityVersion);
                LogInfo("Optional performance providers: FarLands=" + ModCompatibility.FarLandsInstalled + ", ValheimEnhancedEdition=" + ModCompatibility.ValheimEnhancedEditionInstalled + ", ValheimPerformanceOverhaul=" + ModCompatibility.ValheimPerformanceOverhaulInstalled + ".");
                LogInfo("Compatibility: VCP=" + ModCompatibility.ValheimCommunityPatchInstalled + ", RuneRails=" + ModCompatibility.RuneRailsInstalled + ", CharacterCustomization=" + ModCompatibility.CharacterCustomizationInstalled + ", BAO=" + ModCompatibility.AbsoluteOverhaulInstalled + ", MonsterMayhem=" + ModCompatibility.MonsterMayhemInstalled + ", BetterBuild=" + ModCompatibility.BetterBuildInstalled + ", FiresGhettoNetworking=" + ModCompatibility.FiresGhettoNetworkingInstalled + ".");

                harmony = new Harmony(PluginGuid);
                // Every patch group is registered through this one installer, so RefreshAll and
                // the status summaries cover all of them together.
                patchInstaller = new PatchInstaller(harmony, Settings);

                VanillaCollectionRegistry.Initialize();

                ArmorStandPatches.Install(patchInstaller);
                ItemStandPatches.Install(patchInstaller);
                PrivateAreaPatches.Install(patchInstaller);
                TeleportWorldPatches.Install(patchInstaller);
                VisEquipmentPatches.Install(patchInstaller);
                SmelterPatches.Install(patchInstaller);
                FireplacePatches.Install(patchInstaller);
                CookingStationPatches.Install(patchInstaller);
                CraftingStationDormancyPatches.Install(patchInstaller);
                LightFlickerPatches.Install(patchInstaller);
                LightLodPatches.Install(patchInstaller);
                SmokeRendererPatches.Install(patchInstaller);
                WindmillPatches.Install(patchInstaller);
                VagonPatches.Install(patchInstaller);
                EffectFadePatches.Install(patchInstaller);
                MaterialFaderPatches.Install(patchInstaller);
                ZSFXPatches.Install(patchInstaller);
                LineConnectPatches.Install(patchInstaller);
                PiecePatches.Install(patchInstaller);
                CraftingStationPatches.Install(patchInstaller);
                StationExtensionPatches.Install(patchInstaller);
                GroundLootPatches.Install(patchInstaller);
                ChebyshevNoAllocPatches.Install(patchInstaller);
                TerrainMeshCachePatches.Install(patchInstaller);
                SkyAlphaPatches.Install(patchInstaller);
                // Runs after all installs, so the dormancy state and the light scheduler match the
                // settings the patches were just built from.
                RefreshSubsystemOwnership();
                nextCompatibilityCheck = Time.unscaledTime + Settings.CompatibilityRecheckSeconds.Value;
                // The first stats log is due one configured interval after startup.
                nextStatsLog = Time.unscaledTime + Settings.DiagnosticsIntervalSeconds.Value;

                LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                initialized = true;
                // Registration may fail this early; Update keeps retrying every 2 seconds while
                // DiagnosticConsole.Registered is false.
                DiagnosticConsole.TryRegister();
                LogInfo("GarsaTec initialization complete.");
            }
            catch (Exception e)
            {
                // Rollback order: service state is restored first, then all patches are removed.
                // The installer is dropped and initialized stays false, so Update stays inert.
                Logger.LogError("Fatal initialization error. Rolling back BVO and restoring vanilla dispatch: " + e);
                ShutdownSubsystems();
                try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception u) { Logger.LogWarning("Rollback failed: " + u.Message); }
                patchInstaller = null;
                initialized = false;
            }
        }

        /// <summary>
        /// Any setting change, including ones pushed from the server, only marks a refresh for the
        /// next Update.
        /// </summary>
        private void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
        {
            refreshRequested = true;
        }

        /// <summary>
        /// Order each frame: console upkeep, refresh if due, the timed schedulers, the distance
        /// services, then diagnostics sampling and logging.
        /// </summary>
        private void Update()
        {
            if (!initialized || Settings == null) return;
            if (Application.isBatchMode)
            {
                if (patchInstaller != null && (refreshRequested || Time.unscaledTime >= nextCompatibilityCheck))
                {
                    refreshRequested = false;
                    patchInstaller.RefreshAll();
                    // The interval never drops below 2 seconds; a configured 0 still rechecks
                    // every 2 s rather than every frame.
                    nextCompatibilityCheck = Time.unscaledTime + Mathf.Max(2f, Settings.CompatibilityRecheckSeconds.Value);
                }
                return;
            }
            float now = Time.unscaledTime;
            if (!DiagnosticConsole.Registered && now >= nextDiagCommandRegister)
            { nextDiagCommandRegister = now + 2f; DiagnosticConsole.TryRegister(); }
            DiagnosticConsole.Tick(now);
            if (patchInstaller != null && (refreshRequested || now >= nextCompatibilityCheck))
            {
                refreshRequested = false;
                // When timing is active, each block is measured into its own slot: 0 for refresh,
                // 1 for light LOD, 2 for ZSFX, 3 for GPU instancing.
                if (DiagnosticBcoTiming.Active)
                {
                    long refreshStart = DiagnosticBcoTiming.Start();
                    try { RuntimeTuning.Refresh(Settings); patchInstaller.RefreshAll(); RefreshSubsystemOwnership(); }
                    finally { DiagnosticBcoTiming.End(DiagnosticBcoTiming.Compatibility, refreshStart); }
                }
                else
                {
                    // Same order as the timed branch: tuning, then patches, then dormancy
                    // ownership, because ownership depends on the refreshed patch state.
                    RuntimeTuning.Refresh(Settings); patchInstaller.RefreshAll(); RefreshSubsystemOwnership();
                }
                nextCompatibilityCheck = now + Mathf.Max(2f, Settings.CompatibilityRecheckSeconds.Value);
            }
            if (DiagnosticBcoTiming.Active)
            {
                long lightLodStart = DiagnosticBcoTiming.Start();
                try { LightLodScheduler.Tick(Time.deltaTime); }
                finally { DiagnosticBcoTiming.End(DiagnosticBcoTiming.LightLod, lightLodStart); }
                long audioStart = DiagnosticBcoTiming.Start();
                try { ZSFXPatches.Tick(now); }
                finally { DiagnosticBcoTiming.End(DiagnosticBcoTiming.Audio, audioStart); }
                long instancingStart = DiagnosticBcoTiming.Start();
                try { GpuInstancingService.Tick(Settings); }
                finally { DiagnosticBcoTiming.End(DiagnosticBcoTiming.Instancing, instancingStart); }
            }
            else
            {
                LightLodScheduler.Tick(Time.deltaTime);
                ZSFXPatches.Tick(now);
                GpuInstancingService.Tick(Settings);
            }
            // These services check their own enable conditions every tick and put back their
            // values when disabled, so they are called without gating.
            GrassDistanceLimitService.Tick(Settings);
            CameraLayerDistanceService.Tick(Settings);
            TerrainMeshCacheService.Tick(Settings);
            // Diagnostics count as on while either the setting or a console session is active.
            bool diag = Settings.Diagnostics.Value || DiagnosticConsole.SessionActive;
            if (DiagnosticConsole.SessionActive ||
                (Settings.Diagnostics.Value && Settings.DiagnosticsPerformanceSamples.Value))
                PerformanceSampler.Tick(DiagnosticConsole.SessionActive ? 60 : Settings.DiagnosticsSampleEveryFrames.Value);
            // On a flip, counters and samples are reset so the next deltas never span a period
            // with diagnostics off. The next log then waits at least 10 seconds.
            if (diag != lastDiagnostics)
            {
                lastDiagnostics = diag;
                RuntimeStats.Enabled = diag;
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                nextStatsLog = now + Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
            }
            // Periodic logging is paused while a console session runs. Its interval is floored at
            // 10 s, so a setting of 5 logs every 10 s.
            if (Settings.Diagnostics.Value && !DiagnosticConsole.SessionActive && now >= nextStatsLog)
            {
                float statsInterval = Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
                nextStatsLog = now + statsInterval;
                LogInfo("[stats] " + RuntimeStats.BuildDeltaSummary(statsInterval));
                if (Settings.DiagnosticsPerformanceSamples.Value)
                    LogInfo("[performance] " + PerformanceSampler.Drain());
                else PerformanceSampler.Reset();
                if (patchInstaller != null) LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                LogInfo("[brivovel] " + ModCompatibility.BuildBrivovelInventory());
            }
        }

        internal string BuildDiagnosticPatchReport()
        {
            // Batch mode also keeps an installer, so a null installer here means initialization
            // failed.
            return patchInstaller == null ? "Patch installer unavailable (batch mode or initialization failure)" : patchInstaller.BuildDetailedStatusReport();
        }
        /// <summary>
        /// Re-evaluates which subsystems run or stay dormant under the current settings; called
        /// after every patch refresh.
        /// </summary>
        private static void RefreshSubsystemOwnership()
        {
            CraftingStationDormancyPatches.RefreshDormancy();
            EffectFadePatches.RefreshDormancy();
            MaterialFaderPatches.RefreshDormancy();
            ZSFXPatches.RefreshDormancy();
            LightLodPatches.RefreshScheduler();
        }

        /// <summary>
        /// Each restore is isolated in its own try, so one failure does not skip the rest. The
        /// cache and pool resets run unguarded.
        /// </summary>
        private static void ShutdownSubsystems()
        {
            try { LightLodScheduler.RestoreVanilla(); } catch {}
            try { GroundLootPatches.Shutdown(); } catch {}
            try { SkyAlphaPatches.Reset(); } catch {}
            try { GpuInstancingService.Restore(); } catch {}
            try { GrassDistanceLimitService.Restore(); } catch {}
            try { CameraLayerDistanceService.Restore(); } catch {}
            try { TerrainMeshCacheService.Clear(); } catch {}
            FrameCameraSnapshot.Invalidate();
            CacheVerification.Reset();
            ReusableBufferPool<string>.Clear();
            try { CraftingStationDormancyPatches.Shutdown(); } catch {}
            try { EffectFadePatches.Shutdown(); } catch {}
            try { MaterialFaderPatches.Shutdown(); } catch {}
            try { ZSFXPatches.Shutdown(); } catch {}
        }

        /// <summary>
        /// initialized is cleared first so no Update tick runs during teardown. Services restore
        /// their values before the patches that rely on them are removed.
        /// </summary>
        private void OnDestroy()
        {
            initialized = false;
            if (Config != null) Config.SettingChanged -= OnSettingChanged;
            DiagnosticConsole.Shutdown();
            ShutdownSubsystems();
            try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogWarning("Failed to unpatch cleanly: " + e.Message); }
            Instance = null;
        }

        /// <summary>
        /// Info and diagnostic messages go out at Debug level only while diagnostics are on;
        /// warnings and errors go out whenever Instance is set.
        /// </summary>
        internal static void LogInfo(object message) { if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value) Instance.Logger.LogDebug(message); }
        internal static void LogDiagnostic(object message) { if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value) Instance.Logger.LogDebug(message); }
        internal static void LogWarning(object message) { if (Instance != null) Instance.Logger.LogWarning(message); }
        internal static void LogError(object message) { if (Instance != null) Instance.Logger.LogError(message); }
    }
}
