using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.LightFlickerOptimizations;

internal static class LightFlickerPatches
{
    /// <summary>
    /// Per-light throttle state, kept per instance; a stale Epoch means the gate was toggled and
    /// every field is rebuilt.
    /// </summary>
    private sealed class State
    {
        internal int Epoch;
        internal float NextUpdate;
        internal float NextDistanceCheck;
        internal float CachedInterval;
        internal bool HasDistanceTier;
        /// <summary>Time skipped by deferrals while the light remained continuous.</summary>
        internal float AccumulatedDelta;
        internal float LastInternalTime;
        internal bool HasInternalTime;
        internal float LastSeenTime;
    }

    private static PatchRuntimeGate gate;

    internal static void Install(PatchInstaller installer)
    {
        gate = installer.Install(
            "LightFlicker.CustomUpdate persistent distance throttle",
            AccessTools.Method(typeof(LightFlicker), nameof(LightFlicker.CustomUpdate),
                new System.Type[] { typeof(float), typeof(float) }),
            AccessTools.Method(typeof(LightFlickerPatches), nameof(Prefix)),
            null,
            Launch.Settings.LightFlicker,
            true,
            true);
    }

    /// <summary>
    /// Returning false skips the original frame; any skipped deltaTime is kept and added back on
    /// the next frame that runs, so the flicker animation still advances by the full elapsed time.
    /// </summary>
    private static bool Prefix(LightFlicker __instance, ref float deltaTime)
    {
        if (gate is null || !gate.Enabled || __instance == null) return true;
        if (__instance.m_light == null) return true;

        State state = WeakStateStore<LightFlicker, State>.Get(__instance);
        // A gate epoch change drops all cached deadlines and tier data, so nothing carries over
        // across a toggle.
        if (state.Epoch != gate.Epoch) Reset(state, gate.Epoch);

        // The original light can be disabled by other systems. Never preserve stale deferred
        // overbrightness in that case; a later re-enable should start from its frame one.
        if (!__instance.m_light.enabled)
        {
            state.NextUpdate = 0f;
            state.AccumulatedDelta = 0f;
            state.LastSeenTime = 0f;
            // Recording m_time here keeps the rewind check below from firing on the first frame
            // after re-enable.
            state.LastInternalTime = __instance.m_time;
            state.HasInternalTime = true;
            return false; // nothing externally observable happens while the original would no-op
        }

        // Anchor deadlines to the original accumulator, not Unity's global clock. A rewound
        // accumulator restarts the cadence and the distance tier.
        if (state.HasInternalTime && __instance.m_time < state.LastInternalTime)
        {
            state.NextUpdate = 0f;
            state.AccumulatedDelta = 0f;
            state.LastSeenTime = 0f;
            state.NextDistanceCheck = 0f;
            state.HasDistanceTier = false;
        }
        // Updated on every non-disabled frame so the rewind test compares against the most recent
        // accumulator value.
        state.LastInternalTime = __instance.m_time;
        state.HasInternalTime = true;

        // TTL and fade-in are highly visible transients. Delegate those frames untouched.
        if (__instance.m_ttl > 0f ||
            (__instance.m_fadeInDuration > 0f && __instance.m_time < __instance.m_fadeInDuration))
        {
            return FlushAndRunVanilla(state, ref deltaTime);
        }

        float now = Time.time;
        if (!state.HasDistanceTier || now >= state.NextDistanceCheck)
        {
            // Interval 0 means near or no observer, and the light then runs every frame.
            state.CachedInterval = DetermineInterval(__instance);
            state.HasDistanceTier = true;
            // The multiplier is external-only. It changes neither animation nor the observed
            // player-light relationship. Spreading by instance avoids synchronized scans.
            state.NextDistanceCheck = now + RuntimeTuning.LightDistanceCheckInterval *
                (0.75f + 0.25f * UpdateRateLimiter.Phase01Public(__instance.GetInstanceID() ^ 14961));
        }

        float interval = state.CachedInterval;
        if (interval <= 0f)
        {
            state.LastSeenTime = now;
            return FlushAndRunVanilla(state, ref deltaTime);
        }

        // A paused/loading discontinuity could turn suppressed visual work into a false
        // "elapsed" backlog. Rebase it instead of processing one fabricated catch-up tick.
        if (UpdateRateLimiter.IsDiscontinuous(ref state.LastSeenTime, now, Mathf.Max(1f, interval * 3f)))
        {
            state.NextUpdate = 0f;
            state.AccumulatedDelta = 0f;
        }

        if (UpdateRateLimiter.IsDue(ref state.NextUpdate, interval, now, __instance.GetInstanceID()))
        {
            if (state.AccumulatedDelta > 0f)
            {
                // The original sees this frame's delta plus every suppressed one, so it catches up
                // in one step.
                deltaTime += state.AccumulatedDelta;
                state.AccumulatedDelta = 0f;
            }
            return true; // run the original with the accumulated delta
        }

        // Suppress fully but retain the delta.
        state.AccumulatedDelta += deltaTime;
        Core.RuntimeStats.Inc(ref Core.RuntimeStats.LightFlickerSkips);
        return false;
    }

    /// <summary>
    /// Returns the update interval for the light's distance tier, using squared distance against
    /// squared thresholds. The local player is preferred, with the main camera as fallback; with
    /// neither, 0 is returned so the light is never throttled.
    /// </summary>
    private static float DetermineInterval(LightFlicker instance)
    {
        Vector3 observer;
        if (Player.m_localPlayer != null) observer = Player.m_localPlayer.transform.position;
        else
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return 0f;
            observer = cam.transform.position;
        }
        float sqr = (instance.transform.position - observer).sqrMagnitude;
        if (sqr <= RuntimeTuning.LightNearSqr) return 0f;
        if (sqr <= RuntimeTuning.LightMidSqr) return RuntimeTuning.LightMidInterval;
        if (sqr <= RuntimeTuning.LightFarSqr) return RuntimeTuning.LightFarInterval;
        return RuntimeTuning.LightDistantInterval;
    }

    /// <summary>
    /// Used for frames that must run unthrottled; the retained delta is flushed and NextUpdate
    /// cleared so throttling restarts fresh afterwards.
    /// </summary>
    private static bool FlushAndRunVanilla(State state, ref float deltaTime)
    {
        if (state.AccumulatedDelta > 0f)
        {
            deltaTime += state.AccumulatedDelta;
            state.AccumulatedDelta = 0f;
        }
        state.NextUpdate = 0f;
        return true;
    }

    private static void Reset(State state, int epoch)
    {
        state.Epoch = epoch;
        state.NextUpdate = 0f;
        state.NextDistanceCheck = 0f;
        state.CachedInterval = 0f;
        state.HasDistanceTier = false;
        state.AccumulatedDelta = 0f;
        state.LastInternalTime = 0f;
        state.HasInternalTime = false;
        state.LastSeenTime = 0f;
    }
}
