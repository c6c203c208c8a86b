/*
 * Plugin entry point that loads the synced settings, installs the Harmony patch groups through one
 * shared installer, and drives the per-frame work. Awake builds the config, applies runtime tuning
 * and, outside batch mode, installs the patch groups and then assigns subsystem ownership. Any
 * exception during that setup shuts the subsystems down and unpatches this Harmony id. Update
 * reapplies tuning and patch state when a setting changes or the recheck timer expires, ticks the
 * light, sound and instancing services, and runs diagnostic sampling and periodic stat logs.
 * OnDestroy repeats the shutdown and unpatching.
 */
using BepInEx;
using BepInEx.Configuration;
using RalsaLia.Compatibility;
using RalsaLia.Config;
using RalsaLia.Core;
using RalsaLia.Networking;
using RalsaLia.Patches.ArmorStandOptimizations;
using RalsaLia.Patches.CookingStationOptimizations;
using RalsaLia.Patches.CraftingStationOptimizations;
using RalsaLia.Patches.EffectFadeOptimizations;
using RalsaLia.Patches.FireplaceOptimizations;
using RalsaLia.Patches.ItemStandOptimizations;
using RalsaLia.Patches.LightFlickerOptimizations;
using RalsaLia.Patches.LightLodOptimizations;
using RalsaLia.Patches.LineConnectOptimizations;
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
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia
{
    /// <summary>
    /// Soft dependencies only affect load order: a listed plugin that is present loads first, and
    /// this plugin still loads when any of them is absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("brivovel.beldevio.BrivovelBetterBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Fire.FiresGhettoNetworkMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("SampleModder.ValheimCommunityPatch", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelRuneRails", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelCharacterCustomization", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelAbsoluteOverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelMonsterMayhem", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Launch : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony id and the ServerSync channel name, so changing it
        /// changes which patches UnpatchSelf removes and which synced config clients match against.
        /// </summary>
        public const string PluginGuid = "brivovel.beldevio.GarsaTec";
        public const string PluginName = "GarsaTec";
        /// <summary>
        /// Used as both the current and the minimum required ServerSync version, so client and
        /// server are expected to carry the same value.
        /// </summary>
        public const string PluginVersion = "0.2.7";

        /// <summary>
        /// Static so that other code and the Log helpers can reach the plugin; LogInfo and
        /// LogDiagnostic stay silent while either of these is null, and LogWarning and LogError
        /// stay silent while Instance is null.
        /// </summary>
        internal static Launch Instance;
        internal static OptimizerConfig Settings;

        private Harmony harmony;
        private PatchInstaller patchInstaller;
        /// <summary>
        /// Deadlines measured in Time.unscaledTime seconds, so pausing or time scaling does not
        /// delay rechecks or stat logs.
        /// </summary>
        private float nextCompatibilityCheck;
        private float nextStatsLog;
        /// <summary>
        /// Set by OnSettingChanged and consumed by the next Update, so a burst of setting edits in
        /// one frame leads to a single refresh.
        /// </summary>
        private bool refreshRequested;
        /// <summary>
        /// Last applied diagnostics state; Update compares against it so counters are reset only
        /// when the state actually flips.
        /// </summary>
        private bool lastDiagnostics;
        /// <summary>
        /// Gates Update, and stays false after a failed Awake so nothing ticks over rolled-back
        /// state.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Starts at zero, so if the console is still unregistered the first Update retries at
        /// once, and later retries come 2 seconds apart.
        /// </summary>
        private float nextDiagCommandRegister;

        private void Awake()
        {
            // Assigned before the try so that Awake's own LogInfo calls can write once Settings
            // exists.
            Instance = this;
            try
            {
                // The ConfigSync from ServerConfigBridge is created on the first call and the same
                // instance is returned later, and it is handed to OptimizerConfig together with
                // the local config file.
                Settings = new OptimizerConfig(Config, ServerConfigBridge.Initialize());
                RuntimeTuning.Refresh(Settings);
                RuntimeStats.Enabled = Settings.Diagnostics.Value;
                // Counters start from a fresh baseline here, before any patch is installed.
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                // Seeded with the starting state so that Update does not treat the first frame as
                // a diagnostics transition.
                lastDiagnostics = RuntimeStats.Enabled;
                Config.SettingChanged += OnSettingChanged;

                LogInfo(PluginName + " " + PluginVersion + " starting (publicized fast-path build).");
                LogInfo("assembly_valheim runtime MVID: " + RuntimeAssemblyInfo.CurrentValheimMvid +
                    ", identity: " + RuntimeAssemblyInfo.AssemblyIdentity +
                    " (diagnostic only; patch compatibility is not MVID/version-gated).");
                LogInfo("Conservative Mode=" + Settings.ConservativeMode.Value +
                    ". Non-equivalent scheduling/throttling/full-render-loop optimizations are " +
                    (Settings.ConservativeMode.Value ? "disabled" : "allowed by their individual toggles") + ".");

                // In batch mode setup stops here with initialized true but with no Harmony
                // instance or installer, so Update returns early and BuildDiagnosticPatchReport
                // reports the installer as unavailable.
                if (Application.isBatchMode)
                {
                    LogInfo("Dedicated/batch mode detected. Client presentation patches are not installed.");
                    initialized = true;
                    return;
                }

                LogInfo("[graphics] api=" + SystemInfo.graphicsDeviceType +
                    ", instancing=" + SystemInfo.supportsInstancing +
                    ", unity=" + Application.unityVersion);
                LogInfo("Compatibility: VCP=" + ModCompatibility.ValheimCommunityPatchInstalled +
                    ", RuneRails=" + ModCompatibility.RuneRailsInstalled +
                    ", CharacterCustomization=" + ModCompatibility.CharacterCustomizationInstalled +
                    ", BAO=" + ModCompatibility.AbsoluteOverhaulInstalled +
                    ", MonsterMayhem=" + ModCompatibility.MonsterMayhemInstalled +
                    ", BetterBuild=" + ModCompatibility.BetterBuildInstalled +
                    ", FiresGhettoNetworking=" + ModCompatibility.FiresGhettoNetworkingInstalled + ".");

                // The installer wraps the Harmony instance keyed by PluginGuid, which is the
                // instance the rollback and OnDestroy unpatch.
                harmony = new Harmony(PluginGuid);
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
                Patches.GroundLootPatches.Install(patchInstaller);
                Patches.SkyAlphaPatches.Install(patchInstaller);
                // Ownership is assigned once, after all groups are installed; Update repeats it
                // after every refresh.
                RefreshSubsystemOwnership();
                // These first deadlines use the raw settings, while Update later floors the
                // recheck interval at 2 seconds and the stat interval at 10.
                nextCompatibilityCheck = Time.unscaledTime + Settings.CompatibilityRecheckSeconds.Value;
                nextStatsLog = Time.unscaledTime + Settings.DiagnosticsIntervalSeconds.Value;
                LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                // initialized is set before console registration, so a throw from TryRegister
                // still reaches the catch, which clears it again.
                initialized = true;
                // If registration does not succeed here, Update keeps retrying every 2 seconds
                // until DiagnosticConsole.Registered turns true.
                DiagnosticConsole.TryRegister();
                LogInfo(PluginName + " initialization complete.");
            }
            catch (System.Exception ex)
            {
                // Logger is called directly here, so the error is written whatever the Diagnostics
                // setting; an unpatch failure during rollback is only logged as a warning.
                Logger.LogError("Fatal initialization error. Rolling back BVO and restoring vanilla dispatch: " + ex);
                ShutdownSubsystems();
                try { if (harmony != null) harmony.UnpatchSelf(); }
                catch (System.Exception rollback) { Logger.LogWarning("Rollback failed: " + rollback.Message); }
                // With the installer null and initialized false, Update does nothing and the patch
                // report says the installer is unavailable.
                patchInstaller = null;
                initialized = false;
            }
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Only flags the change; the refresh itself is deferred to the next Update.
            refreshRequested = true;
        }

        private void Update()
        {
            if (!initialized || Settings == null) return;
            if (Application.isBatchMode) return;
            // Unscaled time keeps every timer here running while the game is paused or
            // time-scaled.
            float now = Time.unscaledTime;
            if (!DiagnosticConsole.Registered && now >= nextDiagCommandRegister)
            {
                nextDiagCommandRegister = now + 2f;
                DiagnosticConsole.TryRegister();
            }
            DiagnosticConsole.Tick(now);
            if (patchInstaller != null && (refreshRequested || now >= nextCompatibilityCheck))
            {
                // Cleared before the refresh runs, so a setting changed during the refresh sets
                // the flag again and is handled next frame.
                refreshRequested = false;
                // With timing active, the same three steps run inside a span recorded under slot
                // 0; the else branch is an untimed copy, so edits must go into both branches.
                if (DiagnosticBcoTiming.Active)
                {
                    long convertStart = DiagnosticBcoTiming.Start();
                    try
                    {
                        // The order matches Awake: tuning first, then patch state, then subsystem
                        // ownership.
                        RuntimeTuning.Refresh(Settings);
                        patchInstaller.RefreshAll();
                        RefreshSubsystemOwnership();
                    }
                    finally
                    {
                        DiagnosticBcoTiming.End(0, convertStart);
                    }
                }
                else
                {
                    RuntimeTuning.Refresh(Settings);
                    patchInstaller.RefreshAll();
                    RefreshSubsystemOwnership();
                }
                // The interval is floored at 2 seconds: a setting of 0.5 still waits 2 seconds,
                // while 30 waits 30.
                nextCompatibilityCheck = now + Mathf.Max(2f, Settings.CompatibilityRecheckSeconds.Value);
            }
            // Slots 1, 2 and 3 time each service separately; the light scheduler gets the scaled
            // frame delta, while the sound tick gets unscaled time.
            if (DiagnosticBcoTiming.Active)
            {
                long lightStart = DiagnosticBcoTiming.Start();
                try { LightLodScheduler.Tick(Time.deltaTime); }
                finally { DiagnosticBcoTiming.End(1, lightStart); }
                long zsfxStart = DiagnosticBcoTiming.Start();
                try { ZSFXPatches.Tick(now); }
                finally { DiagnosticBcoTiming.End(2, zsfxStart); }
                long gpuStart = DiagnosticBcoTiming.Start();
                try { GpuInstancingService.Tick(Settings); }
                finally { DiagnosticBcoTiming.End(3, gpuStart); }
            }
            else
            {
                LightLodScheduler.Tick(Time.deltaTime);
                ZSFXPatches.Tick(now);
                GpuInstancingService.Tick(Settings);
            }

            // Diagnostics counts as on when either the setting is on or a console session is
            // active.
            bool diagnosticsState = Settings.Diagnostics.Value ||
                DiagnosticConsole.SessionActive;
            // && binds tighter than ||, so a console session always samples every 60 frames, and
            // otherwise sampling needs both Diagnostics and DiagnosticsPerformanceSamples, at the
            // configured frame step.
            if (DiagnosticConsole.SessionActive ||
                Settings.Diagnostics.Value && Settings.DiagnosticsPerformanceSamples.Value)
            {
                PerformanceSampler.Tick(DiagnosticConsole.SessionActive
                    ? 60
                    : Settings.DiagnosticsSampleEveryFrames.Value);
            }
            // On a transition, counters and samples restart and the next stat log moves a full
            // interval out, so no log mixes the two states.
            if (diagnosticsState != lastDiagnostics)
            {
                lastDiagnostics = diagnosticsState;
                RuntimeStats.Enabled = diagnosticsState;
                RuntimeStats.ResetBaseline();
                PerformanceSampler.Reset();
                nextStatsLog = now + Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
            }
            // Periodic logs run only while the setting is on and no console session is active; an
            // interval of 5 is raised to 10 seconds.
            if (Settings.Diagnostics.Value && !DiagnosticConsole.SessionActive && now >= nextStatsLog)
            {
                float interval = Mathf.Max(10f, Settings.DiagnosticsIntervalSeconds.Value);
                nextStatsLog = now + interval;
                LogInfo("[stats] " + RuntimeStats.BuildDeltaSummary(interval));
                // Without performance samples the sampler is reset rather than drained, so nothing
                // builds up between logs.
                if (Settings.DiagnosticsPerformanceSamples.Value)
                    LogInfo("[performance] " + PerformanceSampler.Drain());
                else
                    PerformanceSampler.Reset();
                if (patchInstaller != null)
                    LogInfo("[patches] " + patchInstaller.BuildStatusSummary());
                LogInfo("[brivovel] " + ModCompatibility.BuildBrivovelInventory());
            }
        }

        internal string BuildDiagnosticPatchReport()
        {
            // patchInstaller is null in batch mode and after a failed Awake.
            return patchInstaller == null
                ? "Patch installer unavailable (batch mode or initialization failure)"
                : patchInstaller.BuildDetailedStatusReport();
        }

        /// <summary>
        /// Re-evaluates the dormancy and scheduling state of the dependent subsystems against
        /// current tuning and patch state; runs at the end of Awake and after each refresh in
        /// Update.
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
        /// Shared by the rollback in Awake and by OnDestroy; each step in its own empty catch lets
        /// the later restores run even if that step throws.
        /// </summary>
        private static void ShutdownSubsystems()
        {
            try { LightLodScheduler.RestoreVanilla(); } catch { }
            try { Patches.GroundLootPatches.Shutdown(); } catch { }
            try { Patches.SkyAlphaPatches.Reset(); } catch { }
            try { GpuInstancingService.Restore(); } catch { }
            FrameCameraSnapshot.Invalidate();
            CacheVerification.Reset();
            ReusableBufferPool<string>.Clear();
            try { CraftingStationDormancyPatches.Shutdown(); } catch { }
            try { EffectFadePatches.Shutdown(); } catch { }
            try { MaterialFaderPatches.Shutdown(); } catch { }
            try { ZSFXPatches.Shutdown(); } catch { }
        }

        private void OnDestroy()
        {
            // Cleared first so Update stays inert during and after teardown.
            initialized = false;
            // Config is checked for null before the handler is detached.
            if (Config != null) Config.SettingChanged -= OnSettingChanged;
            DiagnosticConsole.Shutdown();
            ShutdownSubsystems();
            try { if (harmony != null) harmony.UnpatchSelf(); }
            catch (System.Exception ex) { Logger.LogWarning("Failed to unpatch cleanly: " + ex.Message); }
            // Cleared last, so the logging helpers still write during teardown and go silent
            // afterwards.
            Instance = null;
        }

        /// <summary>
        /// Writes at Debug level and only while Diagnostics is on, so every LogInfo message in
        /// Awake and Update appears only with diagnostics enabled.
        /// </summary>
        internal static void LogInfo(object message)
        {
            if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value)
                Instance.Logger.LogDebug(message);
        }
        /// <summary>
        /// Uses the same gating and Debug level as LogInfo.
        /// </summary>
        internal static void LogDiagnostic(object message)
        {
            if (Instance != null && Settings != null && Settings.Diagnostics != null && Settings.Diagnostics.Value)
                Instance.Logger.LogDebug(message);
        }
        /// <summary>
        /// Warnings and errors ignore the Diagnostics setting and only need Instance.
        /// </summary>
        internal static void LogWarning(object message) { if (Instance != null) Instance.Logger.LogWarning(message); }
        internal static void LogError(object message) { if (Instance != null) Instance.Logger.LogError(message); }
    }
}
