/*
 * Sets up the plugin on load and drives its per-frame work. Awake builds the synced settings. In
 * batch mode it then installs only the dedicated render-mesh patches; otherwise it installs the
 * client patch groups through one shared PatchInstaller and hands dormancy and scheduler ownership
 * to their subsystems. Update runs only after a successful Awake: it re-applies tuning and patch
 * state when a setting changes or the recheck timer expires, ticks the client services each frame
 * and manages diagnostic logging. A failed Awake and OnDestroy both shut the subsystems down and
 * remove the Harmony patches made under the plugin GUID, and the static log helpers write through
 * the live instance's logger.
 */
using System;
using System.Runtime.CompilerServices;
using RalsaLia.Config;
using RalsaLia.Compatibility;
using RalsaLia.Core;
using RalsaLia.Patches;
using RalsaLia.Patches.ArmorStandOptimizations;
using RalsaLia.Patches.CookingStationOptimizations;
using RalsaLia.Patches.FireplaceOptimizations;
using RalsaLia.Patches.LightFlickerOptimizations;
using RalsaLia.Patches.LightLodOptimizations;
using RalsaLia.Patches.CraftingStationOptimizations;
using RalsaLia.Patches.EffectFadeOptimizations;
using RalsaLia.Patches.ItemStandOptimizations;
using RalsaLia.Patches.MaterialFaderOptimizations;
using RalsaLia.Patches.LineConnectOptimizations;
using RalsaLia.Patches.PieceOptimizations;
using RalsaLia.Patches.PrivateAreaOptimizations;
using RalsaLia.Patches.SmokeRendererOptimizations;
using RalsaLia.Patches.SmelterOptimizations;
using RalsaLia.Patches.StationExtensionOptimizations;
using RalsaLia.Patches.TeleportWorldOptimizations;
using RalsaLia.Patches.VagonOptimizations;
using RalsaLia.Patches.VisEquipmentOptimizations;
using RalsaLia.Patches.WindmillOptimizations;
using RalsaLia.Patches.ZSFXOptimizations;
using RalsaLia.Services;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia
{
    /// <summary>
    /// Each listed plugin is a soft dependency: BepInEx loads it before this one when it is
    /// present, but does not require it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("brivovel.beldevio.BrivovelBetterBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Fire.FiresGhettoNetworkMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.ValheimCommunityPatch", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelRuneRails", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelCharacterCustomization", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelAbsoluteOverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelMonsterMayhem", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Launch : BaseUnityPlugin
    {
        public const string PluginGuid = "brivovel.beldevio.GarsaTec";
        public const string PluginName = "GarsaTec";
        public const string PluginVersion = "0.2.8";

        /// <summary>
        /// Set first in Awake and cleared in OnDestroy; the static log helpers write nothing while
        /// it is null.
        /// </summary>
        internal static Launch Instance;
        /// <summary>
        /// Settings shared with the patch groups and services; Update does nothing while it is
        /// null.
        /// </summary>
        internal static OptimizerConfig Settings;

        private Harmony harmony;
        private PatchInstaller patchInstaller;
        /// <summary>
        /// Unscaled time at which Update next re-runs the refresh even if no setting changed.
        /// </summary>
        private float nextCompatibilityCheck;
        private float nextStatsLog;
        /// <summary>
        /// Set by any config change and consumed by Update, so a burst of changes costs a single
        /// refresh on the next frame.
        /// </summary>
        private bool refreshRequested;
        /// <summary>
        /// The diagnostics-collection state Update last applied, so baselines and samplers are
        /// reset only when it actually changes.
        /// </summary>
        private bool lastDiagnostics;
        /// <summary>
        /// True only after Awake finished one of its branches; a failed Awake leaves it false,
        /// which makes Update a no-op.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Zero at start, so the first client Update retries command registration immediately if it
        /// has not succeeded yet.
        /// </summary>
        private float nextDiagCommandRegister;

        private void Awake()
        {
            Instance = this;
            try
            {
                // The settings are bound to the ServerSync instance, which Initialize creates once
                // and then reuses, so the tuning derived on the next line is based on these bound
                // settings.
                Settings = new OptimizerConfig(Config, Networking.ServerConfigBridge.Initialize());
                RuntimeTuning.Refresh(Settings);

                // Stats collection starts from the saved diagnostics toggle with fresh baselines,
                // and lastDiagnostics records that state so Update does not reset again on its
                // first frame.
                RuntimeStats.Enabled = Settings.Diagnostics.Value;
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                lastDiagnostics = RuntimeStats.Enabled;
                // The handler only flags a refresh; the heavy work is deferred to Update.
                Config.SettingChanged += OnSettingChanged;

                LogInfo(PluginName + " 0.2.8 starting (publicized fast-path build).");
                LogInfo("assembly_valheim runtime MVID: " + RuntimeAssemblyInfo.CurrentValheimMvid + ", identity: " + RuntimeAssemblyInfo.AssemblyIdentity + " (diagnostic only; patch compatibility is not MVID/version-gated).");
                LogInfo("Conservative Mode=" + Settings.ConservativeMode.Value + ". Non-equivalent scheduling/throttling/full-render-loop optimizations are " + (Settings.ConservativeMode.Value ? "disabled" : "allowed by their individual toggles") + ".");

                // A headless server gets just the render-mesh gate and returns early, skipping the
                // client patches, services, subsystem ownership and console registration.
                if (Application.isBatchMode)
                {
                    harmony = new Harmony(PluginGuid);
                    patchInstaller = new PatchInstaller(harmony, Settings);
                    DedicatedRenderMeshPatches.Install(patchInstaller);
                    // No stats timer is scheduled here because the batch branch of Update only
                    // performs refreshes.
                    nextCompatibilityCheck = Time.unscaledTime + Settings.CompatibilityRecheckSeconds.Value;
                    LogInfo("Dedicated/batch mode: headless render-only gate evaluated; no client presentation or RPC/ZDO patches.");
                    initialized = true;
                    return;
                }

                LogInfo("[graphics] api=" + SystemInfo.graphicsDeviceType + ", instancing=" + SystemInfo.supportsInstancing + ", unity=" + Application.unityVersion);

                LogInfo("Compatibility: VCP=" + ModCompatibility.ValheimCommunityPatchInstalled + ", RuneRails=" + ModCompatibility.RuneRailsInstalled + ", CharacterCustomization=" + ModCompatibility.CharacterCustomizationInstalled + ", BAO=" + ModCompatibility.AbsoluteOverhaulInstalled + ", MonsterMayhem=" + ModCompatibility.MonsterMayhemInstalled + ", BetterBuild=" + ModCompatibility.BetterBuildInstalled + ", FiresGhettoNetworking=" + ModCompatibility.FiresGhettoNetworkingInstalled + ".");

                // One Harmony instance keyed by the plugin GUID is used for installation, so
                // UnpatchSelf in the rollback or in OnDestroy removes the patches made through it.
                harmony = new Harmony(PluginGuid);
                patchInstaller = new PatchInstaller(harmony, Settings);

                // Runs before any patch group is installed.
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
                // Runs after the install calls; Update calls it again after each client refresh.
                RefreshSubsystemOwnership();

                // The first periodic recheck and the first stats log are both measured from
                // startup.
                nextCompatibilityCheck = Time.unscaledTime + Settings.CompatibilityRecheckSeconds.Value;
                nextStatsLog = Time.unscaledTime + Settings.DiagnosticsIntervalSeconds.Value;
                LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                initialized = true;
                // Command registration may run before the game's terminal is ready; Update retries until registered.
                DiagnosticConsole.TryRegister();
                LogInfo(PluginName + " initialization complete.");
            }
            catch (Exception ex)
            {
                // Any exception during setup undoes what was applied so far: subsystem state is
                // restored, patches under the GUID are removed, and initialized stays false so
                // Update skips all work.
                Logger.LogError("Fatal initialization error. Rolling back BVO and restoring vanilla dispatch: " + ex);
                ShutdownSubsystems();
                try { if (harmony != null) harmony.UnpatchSelf(); }
                catch (Exception unpatchException) { Logger.LogWarning("Rollback failed: " + unpatchException.Message); }
                patchInstaller = null;
                initialized = false;
            }
        }

        /// <summary>
        /// May fire many times in a row; it only sets a flag that the next Update consumes.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            refreshRequested = true;
        }

        /// <summary>
        /// Order per frame: retry and tick the console, run an optional refresh, tick the per-frame
        /// services, then do the diagnostics bookkeeping.
        /// </summary>
        private void Update()
        {
            if (!initialized || Settings == null) return;

            if (Application.isBatchMode)
            {
                // In batch mode only the patch state is refreshed; tuning and subsystem ownership
                // are left as Awake set them.
                if (patchInstaller != null && (refreshRequested || Time.unscaledTime >= nextCompatibilityCheck))
                {
                    refreshRequested = false;
                    patchInstaller.RefreshAll();
                    // The recheck interval has a floor of 2 seconds, so a configured 0.5 becomes 2
                    // and a zero setting does not trigger a refresh every frame.
                    nextCompatibilityCheck = Time.unscaledTime + Mathf.Max(2f, Settings.CompatibilityRecheckSeconds.Value);
                }
                return;
            }

            float now = Time.unscaledTime;
            // Registration is retried at most every 2 seconds until it succeeds.
            if (!DiagnosticConsole.Registered && now >= nextDiagCommandRegister)
            {
                nextDiagCommandRegister = now + 2.0f;
                DiagnosticConsole.TryRegister();
            }
            DiagnosticConsole.Tick(now);
            // The flag is cleared before the refresh, so a setting change made during the refresh
            // schedules another one on the next frame.
            if (patchInstaller != null && (refreshRequested || now >= nextCompatibilityCheck))
            {
                refreshRequested = false;
                // Route through the timing sub-ledger only when a timing session is active.
                if (DiagnosticBcoTiming.Active)
                {
                    // The try/finally records the region's timing even when the refresh throws.
                    long ccid = DiagnosticBcoTiming.Start();
                    try { RuntimeTuning.Refresh(Settings); patchInstaller.RefreshAll(); RefreshSubsystemOwnership(); }
                    finally { DiagnosticBcoTiming.End(DiagnosticRegion.CompatibilityRecheck, ccid); }
                }
                else
                {
                    RuntimeTuning.Refresh(Settings);
                    patchInstaller.RefreshAll();
                    RefreshSubsystemOwnership();
                }
                nextCompatibilityCheck = now + Mathf.Max(2f, Settings.CompatibilityRecheckSeconds.Value);
            }

            // While a timing session is active, each of the three ticks is timed as its own
            // region; otherwise they run untimed in the same order.
            if (DiagnosticBcoTiming.Active)
            {
                long t = DiagnosticBcoTiming.Start();
                try { LightLodScheduler.Tick(Time.deltaTime); }
                finally { DiagnosticBcoTiming.End(DiagnosticRegion.LightLodSchedulerTick, t); }
                long t2 = DiagnosticBcoTiming.Start();
                try { ZSFXPatches.Tick(now); }
                finally { DiagnosticBcoTiming.End(DiagnosticRegion.ZSFXLodTick, t2); }
                long t3 = DiagnosticBcoTiming.Start();
                try { GpuInstancingService.Tick(Settings); }
                finally { DiagnosticBcoTiming.End(DiagnosticRegion.GpuInstancingTick, t3); }
            }
            else
            {
                LightLodScheduler.Tick(Time.deltaTime);
                ZSFXPatches.Tick(now);
                GpuInstancingService.Tick(Settings);
            }
            GrassDistanceLimitService.Tick(Settings);
            CameraLayerDistanceService.Tick(Settings);
            TerrainMeshCacheService.Tick(Settings);
            // Expensive collection is on while either the diagnostics setting or a console session
            // is active.
            bool collectExpensiveDiagnostics = Settings.Diagnostics.Value || DiagnosticConsole.SessionActive;
            // A console session forces sampling every 60 frames and ignores the
            // performance-samples toggle; otherwise sampling needs both diagnostics and that
            // toggle, and it uses the configured frame interval.
            if (DiagnosticConsole.SessionActive || (Settings.Diagnostics.Value && Settings.DiagnosticsPerformanceSamples.Value)) PerformanceSampler.Tick(DiagnosticConsole.SessionActive ? 60 : Settings.DiagnosticsSampleEveryFrames.Value);

            // On a switch in either direction the counters restart so a report never mixes
            // periods, and the next periodic log is pushed a full interval away.
            if (collectExpensiveDiagnostics != lastDiagnostics)
            {
                lastDiagnostics = collectExpensiveDiagnostics;
                RuntimeStats.Enabled = collectExpensiveDiagnostics;
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                nextStatsLog = now + Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
            }

            // Periodic logging is suppressed while a console session is active.
            if (Settings.Diagnostics.Value && !DiagnosticConsole.SessionActive && now >= nextStatsLog)
            {
                // Logs are at least 10 seconds apart: a configured 3 is treated as 10, and the
                // same value is passed to BuildDeltaSummary as the period length.
                float interval = Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
                nextStatsLog = now + interval;
                LogInfo("[stats] " + RuntimeStats.BuildDeltaSummary(interval));

                // Draining or resetting here keeps samples from piling up between logs.
                if (Settings.DiagnosticsPerformanceSamples.Value) LogInfo("[performance] " + PerformanceSampler.Drain());
                else PerformanceSampler.Reset();

                if (patchInstaller != null) LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                LogInfo("[brivovel] " + ModCompatibility.BuildBrivovelInventory());
            }
        }

        /// <summary>
        /// Returns a fixed message when no installer exists, for example after a failed Awake
        /// cleared it.
        /// </summary>
        internal string BuildDiagnosticPatchReport()
        {
            return patchInstaller == null ? "Patch installer unavailable (batch mode or initialization failure)" : patchInstaller.BuildDetailedStatusReport();
        }

        /// <summary>
        /// Called in the same order at the end of Awake and after each client refresh.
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
        /// Used by both the Awake rollback and OnDestroy; each guarded step swallows its own
        /// exception so the following restores still run.
        /// </summary>
        private static void ShutdownSubsystems()
        {
            try { LightLodScheduler.RestoreVanilla(); } catch { }
            try { GroundLootPatches.Shutdown(); } catch { }
            try { SkyAlphaPatches.Reset(); } catch { }
            try { GpuInstancingService.Restore(); } catch { }
            try { GrassDistanceLimitService.Restore(); } catch { }
            try { CameraLayerDistanceService.Restore(); } catch { }
            try { TerrainMeshCacheService.Clear(); } catch { }
            FrameCameraSnapshot.Invalidate();
            CacheVerification.Reset();
            ReusableBufferPool<string>.Clear();
            try { CraftingStationDormancyPatches.Shutdown(); } catch { }
            try { EffectFadePatches.Shutdown(); } catch { }
            try { MaterialFaderPatches.Shutdown(); } catch { }
            try { ZSFXPatches.Shutdown(); } catch { }
        }
        /// <summary>
        /// initialized is cleared first so no Update work runs during teardown; the change handler
        /// is detached before the subsystems are shut down and the patches removed.
        /// </summary>
        private void OnDestroy()
        {
            initialized = false;
            if (Config != null) Config.SettingChanged -= OnSettingChanged;
            DiagnosticConsole.Shutdown();
            ShutdownSubsystems();
            try { if (harmony != null) harmony.UnpatchSelf(); }
            catch (Exception ex) { Logger.LogWarning("Failed to unpatch cleanly: " + ex.Message); }
            Instance = null;
        }

        /// <summary>
        /// Writes at debug level, and only when the diagnostics setting is on; before Settings
        /// exists nothing is logged.
        /// </summary>
        internal static void LogInfo(object message)
        {
            if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value)
                Instance.Logger.LogDebug(message);
        }

        internal static void LogDiagnostic(object message)
        {
            if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value)
                Instance.Logger.LogDebug(message);
        }

        /// <summary>
        /// Warnings and errors ignore the diagnostics setting and need only a live instance.
        /// </summary>
        internal static void LogWarning(object message)
        {
            if (Instance != null) Instance.Logger.LogWarning(message);
        }

        internal static void LogError(object message)
        {
            if (Instance != null) Instance.Logger.LogError(message);
        }
    }
}
