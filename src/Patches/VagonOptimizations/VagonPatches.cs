/*
 * Throttles cart audio updates and skips LateUpdate for parked carts whose tether line is hidden,
 * each behind its own runtime gate. Both prefixes first exclude carts that also carry a Catapult
 * or SiegeMachine component, which leaves those carts entirely to the original code. Per-cart
 * state lives in weak stores keyed by the Vagon and is reset when the matching gate's epoch
 * changes. Audio time from skipped calls is carried into the next call that is allowed through.
 */
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.VagonOptimizations
{
    internal static class VagonPatches
    {
        private sealed class AudioState
        {
            internal int Epoch;
            internal float NextUpdate;
            internal float AccumulatedDelta;
            internal float LastSeenTime;
        }

        private sealed class TetherState
        {
            internal int Epoch;
            internal float NextSafetyRefresh;
        }

        private sealed class EligibilityState
        {
            internal bool Evaluated;
            internal bool RequiresVanillaFlow;
        }

        private static PatchRuntimeGate audioGate;
        private static PatchRuntimeGate tetherGate;

        internal static void Install(PatchInstaller installer)
        {
            audioGate = installer.Install(
                "Vagon.UpdateAudio throttle",
                AccessTools.Method(typeof(Vagon), nameof(Vagon.UpdateAudio), new[] { typeof(float) }),
                prefix: AccessTools.Method(typeof(VagonPatches), nameof(AudioPrefix)),
                enabled: Launch.Settings.VagonAudio);
            tetherGate = installer.Install(
                "Vagon.LateUpdate parked tether no-op gate",
                AccessTools.Method(typeof(Vagon), nameof(Vagon.LateUpdate), System.Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(VagonPatches), nameof(LateUpdatePrefix)),
                enabled: Launch.Settings.VagonIdleTether);
        }

        private static bool AudioPrefix(Vagon __instance, ref float dt)
        {
            if (audioGate == null || !audioGate.Enabled || __instance == null)
                return true;
            if (RequiresVanillaVehicleFlow(__instance)) return true;

            var state = WeakStateStore<Vagon, AudioState>.Get(__instance);
            if (state.Epoch != audioGate.Epoch) Reset(state, audioGate.Epoch);

            float interval = RuntimeTuning.VagonAudioInterval;
            float now = Time.time;
            // The break threshold is three intervals but never under one second: interval 0.2
            // gives 1 s and interval 0.5 gives 1.5 s. When a break is reported, the schedule and
            // the carried time are cleared, so time from before the gap is never folded into dt.
            if (UpdateRateLimiter.IsDiscontinuous(ref state.LastSeenTime, now, Mathf.Max(1f, interval * 3f)))
            {
                state.NextUpdate = 0f;
                state.AccumulatedDelta = 0f;
            }
            // Each skipped call adds its dt to AccumulatedDelta. When a call is due, that total is
            // added to dt through the ref parameter, so UpdateAudio sees all the time that passed
            // since it last ran.
            if (!UpdateRateLimiter.IsDue(ref state.NextUpdate, interval, now, __instance.GetInstanceID()))
            {
                state.AccumulatedDelta += dt;
                RuntimeStats.Inc(ref RuntimeStats.VagonAudioSkips);
                return false;
            }
            if (state.AccumulatedDelta > 0f) { dt += state.AccumulatedDelta; state.AccumulatedDelta = 0f; }
            return true;
        }

        private static bool LateUpdatePrefix(Vagon __instance)
        {
            if (tetherGate == null || !tetherGate.Enabled || __instance == null)
                return true;
            if (RequiresVanillaVehicleFlow(__instance)) return true;
            bool hasAttachmentInput = __instance.m_attachJoin != null;
            bool tetherHidden = __instance.m_lineRenderer != null &&
                                     !__instance.m_lineRenderer.enabled;
            // Only a cart with no attach joint and an existing but disabled line renderer is
            // eligible. Any attachment, a missing renderer or a visible tether lets LateUpdate run
            // every frame.
            if (!hasAttachmentInput && tetherHidden)
            {
                var tether = WeakStateStore<Vagon, TetherState>.Get(__instance);
                if (tether.Epoch != tetherGate.Epoch)
                {
                    tether.Epoch = tetherGate.Epoch;
                    tether.NextSafetyRefresh = 0f;
                }
                float now = Time.unscaledTime;
                // A NextSafetyRefresh of 0 after an epoch reset means no deadline is scheduled
                // yet. The first eligible call therefore always runs vanilla and sets the first
                // deadline.
                if (tether.NextSafetyRefresh > 0f && now < tether.NextSafetyRefresh)
                {
                    RuntimeStats.Inc(ref RuntimeStats.VagonTetherSkips);
                    return false;
                }
                // A one-second heartbeat still lets vanilla code run for the
                // parked cart with its tether renderer disabled.
                tether.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                    now, 1.0f, __instance.GetInstanceID() ^ 0x6A21);
            }
            return true;
        }

        private static bool RequiresVanillaVehicleFlow(Vagon instance)
        {
            var state = WeakStateStore<Vagon, EligibilityState>.Get(instance);
            // Eligibility is decided once per cart and cached, so GetComponent runs only on the
            // first call. Components added later are not seen.
            if (!state.Evaluated)
            {
                state.Evaluated = true;
                // Catapults and siege engines are physical vehicles with their own
                // vanilla state machines; do not alter their movement/integrity flow.
                state.RequiresVanillaFlow = instance.GetComponent<Catapult>() != null ||
                                            instance.GetComponent<SiegeMachine>() != null;
            }
            return state.RequiresVanillaFlow;
        }

        /// <summary>
        /// LastSeenTime is cleared along with the schedule and the carry, so nothing recorded
        /// before the epoch change carries into the new epoch.
        /// </summary>
        private static void Reset(AudioState state, int epoch)
        {
            state.Epoch = epoch;
            state.NextUpdate = 0f;
            state.AccumulatedDelta = 0f;
            state.LastSeenTime = 0f;
        }
    }
}
