/*
 * Registers a console command that writes plain-text diagnostic reports to a folder under the
 * BepInEx root. OnCommand handles each mode: the instant modes (snapshot, materials, methods) call
 * SaveReport right away, while start and full set up a timed session in static fields. Tick must
 * then be called with a time on the same clock as Time.unscaledTime, so that StopSession runs once
 * the deadline passes. A full session also switches on DiagnosticBcoTiming and captures a registry
 * snapshot at the start and again at the end. It closes with a method/Harmony inventory and a
 * material scan, all added to the single report SaveReport assembles.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using RalsaLia.Compatibility;
using RalsaLia.Config;
using RalsaLia.Services;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace RalsaLia.Core
{
    // One-command ground truth. The full command is read-only: it records
    // existing frame timing and, only at the end, performs one read-only material
    // incident scan. It never changes patching, rendering or gameplay logic.
    internal static class DiagnosticConsole
    {
        /// <summary>
        /// Used when the command gives no seconds argument; the lower bound of 10 seconds is
        /// written inline where the value is clamped.
        /// </summary>
        private const float DefaultDuration = 60f;
        private const float MaximumDuration = 180f;
        /// <summary>
        /// Set once a registration attempt throws, so TryRegister stops retrying for the rest of
        /// the process.
        /// </summary>
        private static bool registrationFailed;
        /// <summary>
        /// Both times are in Time.unscaledTime seconds, so a session's length is not stretched or
        /// shrunk by Time.timeScale.
        /// </summary>
        private static float startedAt;
        private static float finishAt;
        /// <summary>
        /// Becomes both the report's mode= value and part of its file name: "full" for extended
        /// sessions, otherwise "session".
        /// </summary>
        private static string sessionLabel;
        private static bool fullSession;
        /// <summary>
        /// Registry text captured when a full session starts; it is cleared in StopSession once the
        /// end report has used it.
        /// </summary>
        private static string fullStartSnapshot;

        internal static bool Registered { get; private set; }
        internal static bool SessionActive { get; private set; }
        /// <summary>
        /// True only while a session is running and that session was started with "full".
        /// </summary>
        internal static bool FullActive { get { return SessionActive && fullSession; } }

        /// <summary>
        /// Can be called repeatedly: it returns early until the game terminal is initialized, and
        /// after one success or one failure it never tries again. Batch mode never registers the
        /// command.
        /// </summary>
        internal static void TryRegister()
        {
            if (Registered || registrationFailed || Application.isBatchMode)
                return;
            if (!Terminal.m_terminalInitialized)
                return;
            try
            {
                // Constructing the command object is the only registration step here; if the
                // constructor throws, the catch below marks registration as failed.
                new Terminal.ConsoleCommand("bco_diag",
                    "BCO diagnostics: bco_diag | bco_diag full [10-180 sec] | bco_diag start [sec] | bco_diag stop | bco_diag methods | bco_diag materials | bco_diag help",
                    OnCommand, false, false, false, false, false, false, null, false, false, false);
                Registered = true;
            }
            catch (Exception e)
            {
                registrationFailed = true;
                Launch.LogWarning("[bco_diag] Command unavailable: " + e);
            }
        }

        /// <summary>
        /// Ends a timed session once now reaches finishAt. An auto-saved report has no console
        /// context, so its result line goes to the log.
        /// </summary>
        internal static void Tick(float now)
        {
            if (SessionActive && now >= finishAt)
            {
                try
                {
                    string report = StopSession();
                    Launch.LogDiagnostic("[bco_diag] " + report);
                }
                catch (Exception e)
                {
                    // Repeats StopSession's state reset by hand, so a report that throws does not
                    // leave SessionActive true and retry on every later tick. RuntimeStats falls
                    // back to the periodic Diagnostics config setting, or off if settings are
                    // absent.
                    SessionActive = false;
                    fullSession = false;
                    DiagnosticBcoTiming.Cancel();
                    RuntimeStats.Enabled = Launch.Settings != null && Launch.Settings.Diagnostics.Value;
                    Launch.LogWarning("[bco_diag] Auto-save failed: " + e);
                }
            }
        }

        /// <summary>
        /// Drops any running session without writing a report. Unlike StopSession, it turns
        /// RuntimeStats off even when periodic diagnostics are configured.
        /// </summary>
        internal static void Shutdown()
        {
            SessionActive = false;
            fullSession = false;
            DiagnosticBcoTiming.Cancel();
            RuntimeStats.Enabled = false;
        }

        private static void OnCommand(Terminal.ConsoleEventArgs args)
        {
            try
            {
                // args[0] is the command name, so index 1 is the mode; no argument means an
                // instant snapshot. ToLowerInvariant makes "FULL" and "full" equivalent.
                string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "snapshot";
                switch (mode)
                {
                    case "help":
                        Print(args, "bco_diag: instant read-only TXT snapshot");
                        Print(args, "bco_diag start [seconds]: lightweight 10-180 second session (default 60)");
                        Print(args, "bco_diag full [seconds]: all-in-one session: FPS/GC, BCO module timings, registries, material incidents and read-only method/Harmony inventory");
                        Print(args, "bco_diag methods: immediate read-only candidate methods + Harmony owners");
                        Print(args, "bco_diag stop: save the session now. No gameplay or server simulation is changed.");
                        Print(args, "bco_diag materials: one-off read-only material/shader incident scan (can briefly hitch).");
                        Print(args, "Files: BepInEx/BCO_Diagnostics/*.txt (local client only).");
                        break;
                    case "start":
                    case "full":
                        bool extended = mode == "full";
                        float duration = DefaultDuration;
                        // The seconds argument is parsed only when present, and with the invariant
                        // culture, so "45.5" works in any locale. NaN and infinities are rejected
                        // here with the example message rather than passed on to the clamp.
                        if (args.Length > 2 &&
                            (!float.TryParse(args[2], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out duration) ||
                             float.IsNaN(duration) || float.IsInfinity(duration)))
                        {
                            Print(args, "Invalid seconds. Example: bco_diag start 60");
                            break;
                        }
                        // For example, "5" becomes 10, "600" becomes 180, and "45.7" stays 45.7
                        // but is echoed as "46" by the "0" format below.
                        duration = Mathf.Clamp(duration, 10f, MaximumDuration);
                        // This check comes after parsing, so a malformed number gets the parse
                        // message even while a session is running.
                        if (SessionActive)
                        {
                            Print(args, "A diagnostic session is already running; use bco_diag stop.");
                            break;
                        }
                        StartSession(duration, extended);
                        Print(args, "BCO " + (extended ? "FULL" : "standard") + " recording for " +
                            duration.ToString("0", CultureInfo.InvariantCulture) +
                            " seconds. Play through the slow area; the report saves automatically. " +
                            (extended ? "The final material scan may briefly hitch." : ""));
                        break;
                    case "stop":
                        // Stopping saves the report at once and prints its path or error; with no
                        // session running, nothing is written.
                        Print(args, SessionActive ? StopSession() : "No diagnostic session is running.");
                        break;
                    case "snapshot":
                        // Snapshot reports use duration 0 and have no material or extra sections.
                        Print(args, SaveReport("snapshot", PerformanceSampler.Peek(), RuntimeStats.BuildCumulativeSummary(), 0f, null));
                        break;
                    case "materials":
                        // The material scan runs synchronously inside the command handler, which
                        // is why help warns it can briefly hitch.
                        Print(args, SaveReport("materials", PerformanceSampler.Peek(), RuntimeStats.BuildCumulativeSummary(), 0f, MaterialIncidentReport.Build()));
                        break;
                    case "methods":
                        // Methods mode adds the inventory and the current registry counts as extra
                        // sections but no material section.
                        Print(args, SaveReport("methods", PerformanceSampler.Peek(), RuntimeStats.BuildCumulativeSummary(), 0f, null,
                            "[method_triage_and_harmony]\n" + DiagnosticMethodInventory.Build() + "\n" +
                            "[scene_registry_snapshot]\n" + DiagnosticSceneSnapshot.Build()));
                        break;
                    default:
                        Print(args, "Unknown option. Use: bco_diag help");
                        break;
                }
            }
            catch (Exception e)
            {
                // The console gets only the exception type and message; the full exception with
                // its stack goes to the log.
                Print(args, "BCO diagnostic error: " + e.GetType().Name + ": " + e.Message);
                Launch.LogWarning("[bco_diag] Failed: " + e);
            }
        }

        /// <summary>
        /// Order matters here. The start snapshot is taken before timing begins, and counters are
        /// enabled and re-baselined and the frame sampler reset before SessionActive is set. Only
        /// then can Tick or StopSession see the session.
        /// </summary>
        private static void StartSession(float seconds, bool extended)
        {
            startedAt = Time.unscaledTime;
            // For example, a start at unscaled time 120.0 with 60 seconds gives finishAt 180.0,
            // and the first Tick with now >= 180.0 saves the report.
            finishAt = startedAt + seconds;
            sessionLabel = extended ? "full" : "session";
            fullSession = extended;
            fullStartSnapshot = extended ? DiagnosticSceneSnapshot.Build() : null;
            if (extended) DiagnosticBcoTiming.Begin();
            RuntimeStats.Enabled = true;
            RuntimeStats.ResetBaseline();
            PerformanceSampler.Reset();
            SessionActive = true;
        }

        /// <summary>
        /// Counter deltas and frame samples are read before RuntimeStats is reset, because
        /// ResetBaseline would otherwise discard the session's figures.
        /// </summary>
        private static string StopSession()
        {
            // Keeps elapsed positive even when stop comes in the same frame as start; this value
            // goes to BuildDeltaSummary and is recorded as the report duration.
            float elapsed = Mathf.Max(0.001f, Time.unscaledTime - startedAt);
            string counters = RuntimeStats.BuildDeltaSummary(elapsed);
            string frames = PerformanceSampler.Drain();
            bool extended = fullSession;
            // Finish also clears DiagnosticBcoTiming.Active, so service timing stops before the
            // slower report sections below run.
            string serviceTiming = extended ? DiagnosticBcoTiming.Finish() : null;
            SessionActive = false;
            fullSession = false;
            RuntimeStats.Enabled = Launch.Settings != null && Launch.Settings.Diagnostics.Value;
            RuntimeStats.ResetBaseline();
            string materials = null;
            string extra = null;
            // The method inventory and the material scan are each wrapped separately. A failure in
            // either leaves an error marker with the exception type, and the report is still
            // saved.
            if (extended)
            {
                extra = "[bco_service_timing]\n" + serviceTiming +
                    "\n[scene_registries_at_start]\n" + fullStartSnapshot +
                    "\n[scene_registries_at_end]\n" + DiagnosticSceneSnapshot.Build();
                try { extra += "\n[method_triage_and_harmony]\n" + DiagnosticMethodInventory.Build(); }
                catch (Exception e) { extra += "\nmethodInventoryError=" + e.GetType().Name + "\n"; }
                try { materials = MaterialIncidentReport.Build(); }
                catch (Exception e) { materials = "materialScanError=" + e.GetType().Name; }
            }
            // The start snapshot is released before saving, so a later session cannot reuse it.
            fullStartSnapshot = null;
            return SaveReport(sessionLabel, frames, counters, elapsed, materials, extra);
        }

        /// <summary>
        /// Only the file write is guarded. An exception from any section builder above it reaches
        /// the caller, where OnCommand and Tick catch it. A write failure is logged and returned as
        /// the message instead of thrown.
        /// </summary>
        private static string SaveReport(string kind, string frameReport, string counterReport,
            float duration, string materialIncident = null, string extraSections = null)
        {
            StringBuilder s = new StringBuilder(4096);
            s.AppendLine("# GarsaTec diagnostics");
            s.AppendLine("report_schema=BCO-DIAG-1");
            s.AppendLine("version=" + Launch.PluginVersion);
            s.AppendLine("utc=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            s.AppendLine("mode=" + kind);
            s.AppendLine("durationSeconds=" + duration.ToString("0.000", CultureInfo.InvariantCulture));
            s.AppendLine("frameMetrics=DELIVERED_FRAME_INTERVALS_NOT_CPU_OR_GPU_PROFILE");
            s.AppendLine("frameAllocations=MAIN_THREAD_ONLY_IF_RUNTIME_SUPPORTS_COUNTER");
            // Session and full reports state a fixed stride of 60 frames. Other modes report the
            // DiagnosticsSampleEveryFrames setting, or 0 when settings are absent.
            s.AppendLine("samplingStrideFrames=" + ((kind == "session" || kind == "full") ? 60 :
                (Launch.Settings == null ? 0 : Launch.Settings.DiagnosticsSampleEveryFrames.Value)));
            s.AppendLine();
            s.AppendLine("[runtime]");
            s.AppendLine("unity=" + Application.unityVersion);
            s.AppendLine("graphicsApi=" + SystemInfo.graphicsDeviceType);
            s.AppendLine("resolution=" + Screen.width + "x" + Screen.height);
            s.AppendLine("qualityLevel=" + QualitySettings.GetQualityLevel());
            s.AppendLine("supportsInstancing=" + SystemInfo.supportsInstancing);
            s.AppendLine("systemMemoryMB=" + SystemInfo.systemMemorySize);
            s.AppendLine("processorCount=" + SystemInfo.processorCount);
            // Bytes divided by 1048576 (1024 × 1024) give MB. GetTotalMemory(false) reads the heap
            // without forcing a collection first.
            s.AppendLine("managedHeapMB=" + (GC.GetTotalMemory(false) / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture));
            s.AppendLine("unityFrame=" + Time.frameCount);
            s.AppendLine("batchMode=" + Application.isBatchMode);
            s.AppendLine("installedPluginCount=" + Chainloader.PluginInfos.Count);

            try
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    s.AppendLine("biome=" + player.GetCurrentBiome());
                    Vector3 wp = player.transform.position;
                    // Position is rounded to the nearest 100 m. For example, x 1234.5 becomes
                    // 12.345, which rounds to 12 and gives 1200. Math.Round's default banker's
                    // rounding sends an exact half to the even value, so 1250 becomes 1200 and
                    // 1350 becomes 1400.
                    s.AppendLine("worldXZApprox100m=" + (Math.Round(wp.x / 100d) * 100d).ToString("0", CultureInfo.InvariantCulture) + "," +
                        (Math.Round(wp.z / 100d) * 100d).ToString("0", CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e) { s.AppendLine("worldContextUnavailable=" + e.GetType().Name); }

            s.AppendLine();
            s.AppendLine("[config]");
            if (Launch.Settings != null)
            {
                s.AppendLine("enabled=" + Launch.Settings.Enabled.Value);
                s.AppendLine("conservativeMode=" + Launch.Settings.ConservativeMode.Value);
                s.AppendLine("foreignHarmonyGuard=" + Launch.Settings.DisableOnForeignHarmonyPatches.Value);
                s.AppendLine("periodicDiagnostics=" + Launch.Settings.Diagnostics.Value);
                s.AppendLine("periodicPerformanceSamples=" + Launch.Settings.DiagnosticsPerformanceSamples.Value);
                // Lists every instance field of OptimizerConfig whose type derives from
                // ConfigEntryBase, written as cfg.<fieldName>=<value>. Entries already printed
                // above by name appear again here, and a null boxed value prints as "null".
                FieldInfo[] fields = typeof(OptimizerConfig).GetFields(BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (!typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                        continue;
                    ConfigEntryBase entry = f.GetValue(Launch.Settings) as ConfigEntryBase;
                    if (entry != null) s.AppendLine("cfg." + f.Name + "=" + (entry.BoxedValue ?? "null"));
                }
            }

            s.AppendLine();
            s.AppendLine("[frame_and_gc]");
            s.AppendLine(frameReport);
            s.AppendLine();
            s.AppendLine("[safe_cache_and_ownership]");
            s.Append(CacheVerification.BuildDiagnosticReport());
            s.Append(FrameCameraSnapshot.BuildDiagnosticReport());
            s.AppendLine(GpuInstancingService.BuildOwnershipReport());
            s.AppendLine(ReusableBufferPool<string>.BuildDiagnosticReport());
            s.AppendLine();
            s.AppendLine("[optimization_counters]");
            s.AppendLine(counterReport);
            s.AppendLine();
            s.AppendLine("[brivovel_mods]");
            s.AppendLine(ModCompatibility.BuildBrivovelInventory());
            s.AppendLine();
            s.AppendLine("[external_visual_providers]");
            s.AppendLine(ExternalVisualModCatalog.BuildDiagnosticReport());
            s.AppendLine();
            // The optional sections appear only when their text is non-null, so snapshot reports
            // go straight from the provider catalog to patch ownership.
            if (materialIncident != null)
            {
                s.AppendLine("[material_incident_scan]");
                s.AppendLine(materialIncident);
                s.AppendLine();
            }
            if (extraSections != null)
            {
                s.AppendLine(extraSections);
                s.AppendLine();
            }
            s.AppendLine("[patch_ownership]");
            s.AppendLine(Launch.Instance == null ? "Plugin instance unavailable" : Launch.Instance.BuildDiagnosticPatchReport());
            s.AppendLine();
            s.AppendLine("[interpretation]");
            s.AppendLine("This report does not measure isolated vanilla method CPU time, render thread or GPU time.");
            s.AppendLine("FULL mode measures BCO-owned Update services only. Method list is static triage and Harmony metadata, not a per-method profiler.");
            s.AppendLine("Counts are diagnostic clues; compare identical scenes/modpacks with A/B runs.");
            s.AppendLine("An instant snapshot has no 60-second measured frame baseline unless periodic samples are active.");

            try
            {
                // CreateDirectory does nothing if the folder already exists, so every report save
                // can call it.
                string directory = Path.Combine(Paths.BepInExRootPath, "BCO_Diagnostics");
                Directory.CreateDirectory(directory);
                // The name is the mode plus a UTC timestamp down to milliseconds, so reports of
                // the same mode made in the same second still get different files.
                string fileName = "BCO_" + kind + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff",
                    CultureInfo.InvariantCulture) + ".txt";
                string path = Path.Combine(directory, fileName);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, s.ToString(), new UTF8Encoding(false));
                return "BCO report saved: " + path;
            }
            catch (Exception e)
            {
                Launch.LogWarning("[bco_diag] Report writing failed: " + e);
                return "BCO report could not be saved: " + e.Message;
            }
        }

        /// <summary>
        /// Writes to the console that issued the command when a context exists; otherwise the
        /// message goes to the diagnostic log with the [bco_diag] prefix.
        /// </summary>
        private static void Print(Terminal.ConsoleEventArgs args, string message)
        {
            if (args != null && args.Context != null) args.Context.AddString(message);
            else Launch.LogDiagnostic("[bco_diag] " + message);
        }
    }

    internal static class MaterialIncidentReport
    {
        /// <summary>
        /// FindObjectsOfTypeAll returns loaded materials beyond the active scene, including assets
        /// and inactive objects. Each material is checked inside its own try, so one that throws is
        /// skipped silently but still counted in loadedMaterialSlots.
        /// </summary>
        internal static string Build()
        {
            StringBuilder s = new StringBuilder(512);
            s.AppendLine("scope=one-off Resources.FindObjectsOfTypeAll<Material>()");
            s.AppendLine("mutations=none");
            Material[] materials;
            try { materials = Resources.FindObjectsOfTypeAll<Material>(); }
            catch (Exception e) { s.Append("scanUnavailable=").Append(e.GetType().Name); return s.ToString(); }
            int missingShader = 0, unsupported = 0, shadowName = 0,
                shadowMissing = 0, shadowUnsupported = 0, samples = 0;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                // Unity's overloaded null check also skips material slots whose objects have been
                // destroyed.
                if (material == null) continue;
                try
                {
                    string name = material.name ?? string.Empty;
                    // A case-insensitive substring test, so any material whose name contains
                    // "shadowperson" in any casing counts.
                    bool shadow = name.IndexOf("ShadowPerson", StringComparison.OrdinalIgnoreCase) >= 0;
                    Shader shader = material.shader;
                    bool missing = shader == null;
                    // A shader is tested for support only when present, so the missing and
                    // unsupported counts never overlap.
                    bool unsupportedShader = !missing && !shader.isSupported;
                    if (shadow) shadowName++;
                    if (missing) missingShader++;
                    if (unsupportedShader) unsupported++;
                    if (shadow && missing) shadowMissing++;
                    if (shadow && unsupportedShader) shadowUnsupported++;
                    // At most 16 samples are written, numbered 0 to 15 by the post-increment.
                    // Later matches still count toward the totals.
                    if (shadow && samples < 16)
                    {
                        s.Append("shadowSample.").Append(samples++)
                            .Append("=material:").Append(Clean(name))
                            .Append(" | shader:").Append(missing ? "<missing>" : Clean(shader.name))
                            .Append(" | supported:").Append(!missing && !unsupportedShader).AppendLine();
                    }
                }
                catch (Exception) { }
            }
            // This is the raw array length, including slots skipped as null or because they threw.
            s.Append("loadedMaterialSlots=").Append(materials.Length).AppendLine();
            s.Append("shadowPersonNamed=").Append(shadowName).AppendLine();
            s.Append("missingShaderCount=").Append(missingShader).AppendLine();
            s.Append("unsupportedShaderCount=").Append(unsupported).AppendLine();
            s.Append("shadowPersonMissingShader=").Append(shadowMissing).AppendLine();
            s.Append("shadowPersonUnsupportedShader=").Append(shadowUnsupported).AppendLine();
            s.AppendLine("These are material hints, not proof of a render fault. Cross-check LogOutput.log.");
            s.AppendLine("No material/shader state is changed by this command.");
            return s.ToString();
        }

        /// <summary>
        /// Replaces CR, LF and tab with spaces so each sample stays on one key=value line; null or
        /// empty text gives an empty string.
        /// </summary>
        private static string Clean(string text)
        { return string.IsNullOrEmpty(text) ? string.Empty : text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '); }
    }

    // Counts time spent in BCO's own main-thread Update services. Method-level
    // timing of unrelated vanilla methods deliberately stays out of this patch.
    internal static class DiagnosticBcoTiming
    {
        /// <summary>
        /// These constants index the parallel arrays below, and their order must match the Names
        /// entries.
        /// </summary>
        internal const int Compatibility = 0, LightLod = 1, Audio = 2, Instancing = 3;
        private static readonly string[] Names = { "BCO.CompatibilityReconcile",
            "BCO.LightLodScheduler", "BCO.ZSFXTick", "BCO.GpuInstancingTick" };
        /// <summary>
        /// Per-subsystem counters: call count, summed Stopwatch ticks, and the largest single
        /// interval.
        /// </summary>
        private static readonly long[] Calls = new long[4], TotalTicks = new long[4], MaxTicks = new long[4];
        internal static bool Active { get; private set; }
        /// <summary>
        /// Zeroes all previous counters before switching on recording, so each full session reports
        /// only its own calls.
        /// </summary>
        internal static void Begin()
        {
            Array.Clear(Calls, 0, Calls.Length);
            Array.Clear(TotalTicks, 0, TotalTicks.Length);
            Array.Clear(MaxTicks, 0, MaxTicks.Length);
            Active = true;
        }
        // Wall time includes any preemption; aggregate values remain useful for
        // before/after profiling of the same BCO event on the same scene.
        internal static long Start() { return Active ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L; }
        /// <summary>
        /// A start of 0 comes from Start while recording was off, and such intervals are dropped,
        /// as are negative ones and out-of-range subsystem indexes. Because Active is checked again
        /// here, an interval that straddles Finish or Cancel is also not counted.
        /// </summary>
        internal static void End(int subsystem, long start)
        {
            if (start == 0L || !Active || subsystem < 0 || subsystem >= Calls.Length) return;
            long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - start;
            if (elapsed < 0L) return;
            Calls[subsystem]++;
            TotalTicks[subsystem] += elapsed;
            if (elapsed > MaxTicks[subsystem]) MaxTicks[subsystem] = elapsed;
        }
        internal static string Finish()
        {
            Active = false;
            StringBuilder s = new StringBuilder(384);
            s.AppendLine("scope=BCO_OWN_MAIN_THREAD_SERVICES_ONLY");
            s.AppendLine("measurement=StopwatchTimestamp_wall_time_including_interruption");
            s.AppendLine("vanillaMethodTimings=NOT_MEASURED");
            for (int i = 0; i < Names.Length; i++)
            {
                // Ticks become milliseconds as ticks × 1000 / Frequency. For example, 25,000 ticks
                // at a frequency of 10,000,000 gives 2.5 ms. A subsystem with no calls prints an
                // average of 0.000.
                double totalMs = TotalTicks[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                double maxMs = MaxTicks[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                s.Append(Names[i]).Append(" calls=").Append(Calls[i])
                    .Append(" totalMs=").Append(totalMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(" maxMs=").Append(maxMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(" avgMs=").Append((Calls[i] == 0L ? 0d : totalMs / Calls[i]).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
            }
            return s.ToString();
        }
        /// <summary>
        /// Stops recording without building a report; the counters remain until the next Begin
        /// clears them.
        /// </summary>
        internal static void Cancel() { Active = false; }
    }

    internal static class DiagnosticMethodInventory
    {
        /// <summary>
        /// One inventory row: a type name looked up in the game assembly, a method name, and a tier
        /// and reason copied verbatim into the report.
        /// </summary>
        private struct Target
        {
            internal readonly string Type; internal readonly string Method;
            internal readonly string Tier; internal readonly string Reason;
            internal Target(string type, string method, string tier, string reason)
            { Type = type; Method = method; Tier = tier; Reason = reason; }
        }
        /// <summary>
        /// Type names must be full names as they exist in the game assembly (namespaced where
        /// needed, as with Valheim.UI.RadialBase). Otherwise the row reports TYPE_MISSING.
        /// </summary>
        private static readonly Target[] Targets = {
            new Target("HotkeyBar", "UpdateIcons", "UI_INVESTIGATE", "UI rebuild and Find; invalidate on inventory/UI changes"),
            new Target("Minimap", "UpdatePins", "UI_INVESTIGATE", "pin revisions, position and visibility"),
            new Target("Minimap", "UpdatePersistentEventPins", "UI_INVESTIGATE", "event pins require immediate transitions"),
            new Target("Hud", "UpdateFood", "UI_INVESTIGATE", "dynamic timers must not be cached"),
            new Target("Hud", "UpdateStatusEffects", "UI_INVESTIGATE", "effects lifetime, icons and animations"),
            new Target("Hud", "UpdateCrosshair", "UI_INVESTIGATE", "dynamic text and hover state"),
            new Target("Hud", "UpdatePieceList", "UI_INVESTIGATE", "BAO custom pieces and recipe rebuild"),
            new Target("EnemyHud", "UpdateHuds", "UI_INVESTIGATE", "reuse must fully reset per-creature state"),
            new Target("EnemyHud", "ShowHud", "UI_INVESTIGATE", "repeated hierarchy lookup on creation"),
            new Target("InventoryGui", "UpdateRecipeList", "UI_INVESTIGATE", "recipe access and station invalidation"),
            new Target("InventoryGui", "UpdateItemDrag", "UI_INVESTIGATE", "active drag reference lookups"),
            new Target("InventoryGrid", "UpdateGui", "UI_INVESTIGATE", "inventory revisions and extra slots"),
            new Target("Valheim.UI.RadialBase", "UpdateElementsAlpha", "UI_INVESTIGATE", "animation/tween allocation candidate"),
            new Target("MeleeWeaponTrail", "CustomFixedUpdate", "VISUAL_INVESTIGATE", "ToArray buffers; geometry lengths must match exactly"),
            new Target("ReflectionUpdate", "Update", "RENDER_INVESTIGATE", "GPU and camera dependencies unknown"),
            new Target("PersistentEventSystem", "UpdateComputeBuffer", "RENDER_INVESTIGATE", "GPU buffer lifecycle"),
            new Target("AudioMan", "UpdateRandomAmbient", "AUDIO_INVESTIGATE", "runtime allocations need measured frequency"),
            new Target("AudioMan", "UpdateLavaAmbient", "AUDIO_INVESTIGATE", "dynamic sound position and fade"),
            new Target("Sign", "UpdateText", "VISUAL_INVESTIGATE", "network text and localization ownership"),
            new Target("ZNetScene", "CreateObjectsSorted", "PROTECTED_NETWORK", "ZDO/network object creation and ordering"),
            new Target("WearNTear", "UpdateSupport", "PROTECTED_BETTERBUILD", "BetterBuild has full ownership"),
            new Target("Player", "UpdatePlacementGhost", "PROTECTED_GAMEPLAY", "physics and building validity"),
            new Target("Projectile", "FixedUpdate", "PROTECTED_GAMEPLAY", "projectile hit detection"),
            new Target("SpawnSystem", "UpdateSpawnList", "PROTECTED_BMM", "spawn/AI game simulation"),
            new Target("MonsterAI", "UpdateAI", "PROTECTED_BMM", "AI decision simulation"),
            new Target("MineRock5", "UpdateMesh", "PROTECTED_WORLD", "world geometry and destruction"),
            new Target("LiquidVolume", "RebuildMesh", "PROTECTED_WORLD", "water/lava mesh state"),
            new Target("ClutterSystem", "LateUpdate", "PROTECTED_BAO", "BAO clutter/FlowerPainter renderer ownership")
        };

        /// <summary>
        /// For each target, resolves the type in the assembly that defines ZNetScene and counts
        /// every method that the public, non-public, static and instance flags return with exactly
        /// that name. It then gathers the distinct Harmony owner IDs recorded for those methods.
        /// GetPatchInfo only reads patch metadata.
        /// </summary>
        internal static string Build()
        {
            StringBuilder s = new StringBuilder(4096);
            s.AppendLine("mode=READ_ONLY_METHOD_AND_HARMONY_INVENTORY");
            s.AppendLine("notMeasured=executionCount,methodCPU,methodGC,renderThread,GPU");
            s.AppendLine("targetsAre=IL_TRIAGE_NOT_CONFIRMED_RUNTIME_HOTSPOTS");
            s.AppendLine("patchesApplied=0");
            System.Reflection.Assembly game = typeof(ZNetScene).Assembly;
            for (int i = 0; i < Targets.Length; i++)
            {
                Target t = Targets[i];
                s.Append(t.Type).Append('.').Append(t.Method).Append(" | ")
                    .Append(t.Tier).Append(" | ").Append(t.Reason);
                try
                {
                    Type type = game.GetType(t.Type, false);
                    // A missing type still ends its row with a marker, and the loop goes on to the
                    // next target.
                    if (type == null) { s.AppendLine(" | currentAPI=TYPE_MISSING"); continue; }
                    System.Reflection.MethodInfo[] methods = type.GetMethods(
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    int count = 0; StringBuilder owners = new StringBuilder();
                    for (int m = 0; m < methods.Length; m++)
                    {
                        if (!string.Equals(methods[m].Name, t.Method, StringComparison.Ordinal)) continue;
                        count++;
                        try
                        {
                            HarmonyLib.Patches patch = HarmonyLib.Harmony.GetPatchInfo(methods[m]);
                            if (patch == null || patch.Owners == null) continue;
                            foreach (string owner in patch.Owners)
                                if ((";" + owners).IndexOf(";" + owner + ";", StringComparison.Ordinal) < 0) owners.Append(owner).Append(';');
                        }
                        catch (Exception e) { owners.Append("ownerError:").Append(e.GetType().Name).Append(';'); }
                    }
                    // overloads=0 means no method of that name was returned; HarmonyOwners=none
                    // means no patch info or owners were found.
                    s.Append(" | currentAPI=").Append(count == 0 ? "METHOD_MISSING" : "PRESENT")
                        .Append(" | overloads=").Append(count)
                        .Append(" | HarmonyOwners=").Append(owners.Length == 0 ? "none" : owners.ToString()).AppendLine();
                }
                catch (Exception e) { s.Append(" | inspectionUnavailable=").Append(e.GetType().Name).AppendLine(); }
            }
            return s.ToString();
        }
    }

    internal static class DiagnosticSceneSnapshot
    {
        /// <summary>
        /// Each registry is read in its own try, so one failing read leaves an error key and the
        /// rest are still listed. A value of -1 means the registry reference was null. gen0Total is
        /// the process-wide gen-0 collection count, so the start and end snapshots of a full
        /// session can be subtracted.
        /// </summary>
        internal static string Build()
        {
            StringBuilder s = new StringBuilder(240);
            s.AppendLine("scope=EXISTING_VANILLA_REGISTRIES_ONLY");
            s.AppendLine("countsAre=APPROXIMATE_NOT_SCENE_TOTALS_OR_ALLOCATION_RATES");
            try { s.Append("pieceRegistry=").Append(Piece.s_allPieces == null ? -1 : Piece.s_allPieces.Count).AppendLine(); }
            catch (Exception e) { s.Append("pieceRegistryError=").Append(e.GetType().Name).AppendLine(); }
            try { s.Append("craftingStationRegistry=").Append(CraftingStation.m_allStations == null ? -1 : CraftingStation.m_allStations.Count).AppendLine(); }
            catch (Exception e) { s.Append("craftingStationError=").Append(e.GetType().Name).AppendLine(); }
            try { s.Append("stationExtensionRegistry=").Append(StationExtension.m_allExtensions == null ? -1 : StationExtension.m_allExtensions.Count).AppendLine(); }
            catch (Exception e) { s.Append("stationExtensionError=").Append(e.GetType().Name).AppendLine(); }
            try { s.Append("lightLodRegistry=").Append(LightLod.m_lights == null ? -1 : LightLod.m_lights.Count).AppendLine(); }
            catch (Exception e) { s.Append("lightLodRegistryError=").Append(e.GetType().Name).AppendLine(); }
            try { s.Append("gen0Total=").Append(GC.CollectionCount(0)).AppendLine(); }
            catch (Exception e) { s.Append("gcError=").Append(e.GetType().Name).AppendLine(); }
            return s.ToString();
        }
    }
}
