/*
 * Skips PrivateArea.UpdateStatus while IsEnabled returns the same value as at the last real run
 * and a staggered deadline from RuntimeTuning.StaticVisualSafety has not passed. A change in that
 * value or an expired deadline runs the original and resets the cached value and deadline.
 */
using HarmonyLib;
using System;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.PrivateAreaOptimizations
{
    internal static class PrivateAreaPatches
    {
        private sealed class State
        {
            internal int Epoch;
            internal bool HasValue;
            internal bool Enabled;
            internal float NextSafety;
        }

        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "PrivateArea.UpdateStatus stable visual gate",
                AccessTools.Method(typeof(PrivateArea), "UpdateStatus", Type.EmptyTypes),
                AccessTools.Method(typeof(PrivateAreaPatches), nameof(Prefix)),
                null,
                Launch.Settings.PrivateAreaStatusVisual,
                true,
                false,
                null);
        }

        private static bool Prefix(PrivateArea __instance)
        {
            if (gate == null || !gate.Enabled || __instance == null)
                return true;

            // Set on every call that passes the gate check, including calls that go on to skip the
            // original.
            __instance.m_flashAvailable = true;

            bool enabled = __instance.IsEnabled();
            State state = WeakStateStore<PrivateArea, State>.Get(__instance);
            // After an epoch change, HasValue is false, which forces a real run before any skip.
            if (state.Epoch != gate.Epoch)
            {
                state.Epoch = gate.Epoch;
                state.HasValue = false;
                state.NextSafety = 0f;
            }

            float unscaledTime = UnityEngine.Time.unscaledTime;
            if (state.HasValue && state.Enabled == enabled && unscaledTime < state.NextSafety)
            {
                RuntimeStats.Inc(ref RuntimeStats.PrivateAreaVisualSkips);
                return false;
            }

            // The cache is updated only on real runs, so each skip compares against the value seen
            // by the last run of the original.
            state.HasValue = true;
            state.Enabled = enabled;
            state.NextSafety = UpdateRateLimiter.StaggeredSafetyDeadline(
                unscaledTime,
                RuntimeTuning.StaticVisualSafety,
                __instance.GetInstanceID());
            return true;
        }
    }
}
