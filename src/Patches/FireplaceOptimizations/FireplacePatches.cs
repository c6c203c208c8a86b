/*
 * Skips Fireplace.UpdateState while a four-flag signature of the fire's state matches the one
 * recorded when the original last ran and a staggered safety deadline has not passed. The flags
 * are burning, wet, fuel at or above m_halfThreshold, and fuel empty, with fuel read from the ZDO.
 * State is kept per fireplace and reset whenever the gate epoch changes. A burning, wet, owned
 * fire that can be turned off and has ZDO state 1 always runs the original.
 */
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.FireplaceOptimizations;

internal static class FireplacePatches
{
    /// <summary>
    /// Fuel is reduced to band flags, so fuel moving within a band does not count as a change. For
    /// example, with m_halfThreshold 5, a drop from 8 to 6 keeps the signature, while a drop to 4
    /// clears FuelAtLeastHalf.
    /// </summary>
    private struct Signature
    {
        internal bool Burning;
        internal bool Wet;
        internal bool FuelAtLeastHalf;
        internal bool Empty;

        internal bool SameAs(Signature other)
        {
            return Burning == other.Burning &&
                   Wet == other.Wet &&
                   FuelAtLeastHalf == other.FuelAtLeastHalf &&
                   Empty == other.Empty;
        }
    }

    private sealed class State
    {
        internal int Epoch;
        internal bool HasValue;
        /// <summary>
        /// The signature recorded the last time the original was allowed to run.
        /// </summary>
        internal Signature Value;
        internal float NextSafetyRefresh;
    }

    private static PatchRuntimeGate gate;

    internal static void Install(PatchInstaller installer)
    {
        gate = installer.Install(
            "Fireplace.UpdateState visual signature gate",
            AccessTools.Method(typeof(Fireplace), nameof(Fireplace.UpdateState), System.Type.EmptyTypes),
            AccessTools.Method(typeof(FireplacePatches), nameof(Prefix)),
            null,
            Launch.Settings.FireplaceVisualState,
            true,
            false);
    }

    private static bool Prefix(Fireplace __instance)
    {
        if (gate is null || !gate.Enabled || __instance == null) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
        ZDO zdo = __instance.m_nview.GetZDO();
        if (zdo is null) return true;

        // Preserve the one known wet-fire transition path. It is visually significant, rare,
        // and not part of the monotonic low-fuel fade range.
        bool burning = __instance.IsBurning();
        if (burning &&
            __instance.m_canTurnOff &&
            __instance.m_wet &&
            __instance.m_nview.IsOwner() &&
            zdo.GetInt(ZDOVars.s_state, 1) == 1)
        {
            return true;
        }

        State state = WeakStateStore<Fireplace, State>.Get(__instance);
        if (state.Epoch != gate.Epoch)
        {
            state.Epoch = gate.Epoch;
            state.HasValue = false;
            state.NextSafetyRefresh = 0f;
        }

        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        Signature current = new Signature
        {
            Burning = burning,
            Wet = __instance.m_wet,
            FuelAtLeastHalf = fuel >= __instance.m_halfThreshold,
            Empty = fuel <= 0f
        };

        float now = Time.unscaledTime;
        // On the first call, or after an epoch reset, HasValue is false, so the original always
        // runs.
        bool unchanged = state.HasValue && state.Value.SameAs(current);
        if (unchanged && now < state.NextSafetyRefresh)
        {
            RuntimeStats.Inc(ref RuntimeStats.FireplaceStateSkips);
            return false;
        }

        // The signature and deadline are stored only when the original runs, so later skips
        // compare against what that run showed.
        state.Value = current;
        state.HasValue = true;
        state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
            now, RuntimeTuning.VisualSafety, __instance.GetInstanceID());
        return true;
    }
}
