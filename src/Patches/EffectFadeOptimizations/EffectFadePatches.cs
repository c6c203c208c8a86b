using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.EffectFadeOptimizations;

internal static class EffectFadePatches
{
    private sealed class State
    {
        internal int Epoch;
        internal bool SeenUpdate;
        internal float NextSafetyRefresh;
    }

    private static PatchRuntimeGate updateGate;
    // SetActive and OnDestroy remain vanilla. The update prefix itself is sufficient to
    // bound dormancy: a hidden or dead object stops calling Update, so no stale visual value
    // can be skipped in a way that remains visible.

    internal static void Install(PatchInstaller installer)
    {
        updateGate = installer.Install(
            "EffectFade.Update stable-endpoint gate",
            AccessTools.Method(typeof(EffectFade), nameof(EffectFade.Update), System.Type.EmptyTypes),
            AccessTools.Method(typeof(EffectFadePatches), nameof(UpdatePrefix)),
            null,
            Launch.Settings.EffectFadeDormancy,
            true,
            false);
    }

    /// <summary>
    /// Skips Update only once intensity sits at its target endpoint; the first call and any
    /// in-progress fade always run the original, and a periodic staggered refresh still runs it.
    /// </summary>
    private static bool UpdatePrefix(EffectFade __instance)
    {
        if (updateGate is null || !updateGate.Enabled || __instance == null) return true;

        State state = WeakStateStore<EffectFade, State>.Get(__instance);
        if (state.Epoch != updateGate.Epoch)
        {
            state.Epoch = updateGate.Epoch;
            state.SeenUpdate = false;
            state.NextSafetyRefresh = 0f;
        }

        float target = __instance.m_active ? 1f : 0f;
        // Approximately tolerates float drift, so a fade ending a hair off 0 or 1 still counts as
        // settled.
        bool terminal = Mathf.Approximately(__instance.m_intensity, target);
        if (!state.SeenUpdate)
        {
            state.SeenUpdate = true;
            state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                Time.unscaledTime, RuntimeTuning.VisualSafety, __instance.GetInstanceID());
            return true;
        }

        // A fade still in progress always runs the original.
        if (!terminal)
        {
            // Clearing the deadline makes the first settled frame run once more before dormancy
            // begins.
            state.NextSafetyRefresh = 0f;
            return true;
        }

        float now = Time.unscaledTime;
        if (now >= state.NextSafetyRefresh)
        {
            state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                now, RuntimeTuning.VisualSafety, __instance.GetInstanceID());
            return true;
        }

        RuntimeStats.Inc(ref RuntimeStats.EffectFadeDormantFrames);
        return false;
    }

    /// <summary>
    /// Kept empty so callers can treat every patch set alike; these components hold no registry to
    /// refresh.
    /// </summary>
    internal static void RefreshDormancy()
    {
    }

    internal static void Shutdown()
    {
        // No externally wakeable registry exists for these fully self-idling components.
    }
}
