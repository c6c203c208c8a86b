/*
 * Lets TeleportWorld.Update be skipped once a portal's glow has settled. The prefix runs the
 * original only when the colour alpha has not reached its target, when m_hadTarget has flipped
 * since the last allowed run, or when a staggered per-instance safety deadline has passed.
 * Per-portal state lives in a weak store and is reset whenever the gate's epoch changes.
 */
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.TeleportWorldOptimizations
{
    internal static class TeleportWorldPatches
    {
        private sealed class State
        {
            internal int Epoch;
            internal bool HasTarget;
            internal float NextSafety;
        }

        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "TeleportWorld.Update stable emission gate",
                AccessTools.Method(typeof(TeleportWorld), nameof(TeleportWorld.Update), System.Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(TeleportWorldPatches), nameof(Prefix)),
                enabled: Launch.Settings.PortalStableEmission,
                required: false);
        }

        private static bool Prefix(TeleportWorld __instance)
        {
            if (gate == null || !gate.Enabled || __instance == null)
                return true;
            // The target alpha is 1 with a target and 0 without. Mathf.Approximately tolerates
            // float drift, and vanilla always runs while the alpha is still moving toward the
            // target.
            float target = __instance.m_hadTarget ? 1f : 0f;
            if (!Mathf.Approximately(__instance.m_colorAlpha, target))
                return true;
            var state = WeakStateStore<TeleportWorld, State>.Get(__instance);
            if (state.Epoch != gate.Epoch)
            {
                state.Epoch = gate.Epoch;
                // Seeding HasTarget with the opposite of the current flag makes the comparison
                // below fail. The first call after a reset therefore runs vanilla and sets a fresh
                // deadline.
                state.HasTarget = !__instance.m_hadTarget;
                state.NextSafety = 0f;
            }
            float now = Time.unscaledTime;
            if (state.HasTarget == __instance.m_hadTarget && now < state.NextSafety)
            {
                RuntimeStats.Inc(ref RuntimeStats.PortalVisualSkips);
                return false;
            }
            state.HasTarget = __instance.m_hadTarget;
            state.NextSafety = UpdateRateLimiter.StaggeredSafetyDeadline(
                now, RuntimeTuning.StaticVisualSafety, __instance.GetInstanceID());
            return true;
        }
    }
}
