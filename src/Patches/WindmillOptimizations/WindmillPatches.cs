/*
 * Throttles Windmill.UpdateAudio through a Harmony prefix, skipping calls that
 * UpdateRateLimiter.IsDue reports as not yet due for the configured interval. The dt of skipped
 * calls is summed and added to the dt of the next call that runs, so the audio still gets all the
 * elapsed time. A reported break in calls or a gate epoch change clears the carried time and the
 * schedule.
 */
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.WindmillOptimizations
{
    internal static class WindmillPatches
    {
        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "Windmill.UpdateAudio throttle",
                AccessTools.Method(typeof(Windmill), nameof(Windmill.UpdateAudio), new[] { typeof(float) }),
                prefix: AccessTools.Method(typeof(WindmillPatches), nameof(Prefix)),
                enabled: Launch.Settings.WindmillAudio);
        }

        private sealed class State
        {
            internal int Epoch;
            internal float NextUpdate;
            internal float AccumulatedDelta;
            internal float LastSeenTime;
        }

        private static bool Prefix(Windmill __instance, ref float dt)
        {
            if (gate == null || !gate.Enabled || __instance == null)
                return true;

            var state = WeakStateStore<Windmill, State>.Get(__instance);
            if (state.Epoch != gate.Epoch) Reset(state, gate.Epoch);

            float interval = RuntimeTuning.WindmillAudioInterval;
            float now = Time.time;
            // Threshold examples: interval 0.25 gives max(1, 0.75) = 1 s, and interval 0.5 gives
            // 1.5 s. After a break, no carried dt from before it is added.
            if (UpdateRateLimiter.IsDiscontinuous(ref state.LastSeenTime, now, Mathf.Max(1f, interval * 3f)))
            {
                state.NextUpdate = 0f;
                state.AccumulatedDelta = 0f;
            }

            if (!UpdateRateLimiter.IsDue(ref state.NextUpdate, interval, now, __instance.GetInstanceID()))
            {
                state.AccumulatedDelta += dt;
                RuntimeStats.Inc(ref RuntimeStats.WindmillAudioSkips);
                return false;
            }

            // For example, five skipped 0.016 s calls followed by a due 0.016 s call hand 0.096 to
            // the original, and the carry returns to 0.
            if (state.AccumulatedDelta > 0f)
            {
                dt += state.AccumulatedDelta;
                state.AccumulatedDelta = 0f;
            }
            return true;
        }

        private static void Reset(State state, int epoch)
        {
            state.Epoch = epoch;
            state.NextUpdate = 0f;
            state.AccumulatedDelta = 0f;
            state.LastSeenTime = 0f;
        }
    }
}
