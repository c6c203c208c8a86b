/*
 * Skips MaterialFader.Update once a fader has nothing left to fade, either because it never
 * started or because every fade property has finished. In that case the original runs again only
 * at a staggered per-instance safety deadline. A fader with any unfinished property, or one that
 * has started with no property list, always runs the original.
 */
using HarmonyLib;
using System;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.MaterialFaderOptimizations
{
    internal static class MaterialFaderPatches
    {
        private sealed class State
        {
            internal int Epoch;
            internal float NextSafetyRefresh;
        }

        private static PatchRuntimeGate updateGate;

        internal static void Install(PatchInstaller installer)
        {
            updateGate = installer.Install(
                "MaterialFader.Update stable-endpoint gate",
                AccessTools.Method(typeof(MaterialFader), "Update", Type.EmptyTypes),
                AccessTools.Method(typeof(MaterialFaderPatches), nameof(UpdatePrefix)),
                null,
                Launch.Settings.MaterialFaderDormancy,
                true,
                false,
                null);
        }

        private static bool UpdatePrefix(MaterialFader __instance)
        {
            if (updateGate == null || !updateGate.Enabled || __instance == null)
                return true;

            // Never skip while any started fade target remains unfinished.
            bool candidate = !__instance.m_started;
            if (!candidate)
            {
                // A started fader with an empty property list counts as finished, while a null
                // list keeps it running the original.
                candidate = __instance.m_fadeProperties != null;
                if (candidate)
                {
                    for (int i = 0; i < __instance.m_fadeProperties.Count; i++)
                    {
                        if (!__instance.m_fadeProperties[i].m_finished)
                        {
                            candidate = false;
                            break;
                        }
                    }
                }
            }

            if (!candidate)
                return true;

            State state = WeakStateStore<MaterialFader, State>.Get(__instance);
            // An epoch change clears the deadline, so the next candidate frame runs the original.
            if (state.Epoch != updateGate.Epoch)
            {
                state.Epoch = updateGate.Epoch;
                state.NextSafetyRefresh = 0f;
            }

            float unscaledTime = UnityEngine.Time.unscaledTime;
            // Zero means no deadline has been set in this epoch, so the first candidate frame runs
            // the original once and arms a deadline from RuntimeTuning.VisualSafety. Later frames
            // skip until that deadline passes.
            if (state.NextSafetyRefresh <= 0f || unscaledTime >= state.NextSafetyRefresh)
            {
                state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                    unscaledTime,
                    RuntimeTuning.VisualSafety,
                    __instance.GetInstanceID());
                return true; // Let vanilla perform an occasional safety convergence pass.
            }

            // Each frame skipped between deadlines is counted as dormant.
            RuntimeStats.Inc(ref RuntimeStats.MaterialFaderDormantFrames);
            return false;
        }

        internal static void RefreshDormancy()
        {
        }

        internal static void Shutdown()
        {
        }
    }
}
