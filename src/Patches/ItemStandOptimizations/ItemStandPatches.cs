/*
 * Skips ItemStand.UpdateVisual when the ZDO data revision equals the one seen on the last call
 * that ran and the staggered deadline based on StaticVisualSafety has not passed. The state is
 * kept per item stand and reset when the gate epoch changes.
 */
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.ItemStandOptimizations;

internal static class ItemStandPatches
{
    private sealed class State
    {
        internal int Epoch;
        /// <summary>
        /// A NextSafetyRefresh of 0 makes the first call run regardless of revision, because
        /// Time.unscaledTime is never below 0.
        /// </summary>
        internal uint Revision = uint.MaxValue;
        internal float NextSafetyRefresh;
    }

    private static PatchRuntimeGate gate;

    internal static void Install(PatchInstaller installer)
    {
        gate = installer.Install(
            "ItemStand.UpdateVisual revision gate",
            AccessTools.Method(typeof(ItemStand), nameof(ItemStand.UpdateVisual), System.Type.EmptyTypes),
            AccessTools.Method(typeof(ItemStandPatches), nameof(Prefix)),
            null,
            Launch.Settings.ItemStandVisualRevision,
            true,
            false);
    }

    private static bool Prefix(ItemStand __instance)
    {
        if (gate is null || !gate.Enabled || __instance == null) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
        ZDO zdo = __instance.m_nview.GetZDO();
        if (zdo is null) return true;

        State state = WeakStateStore<ItemStand, State>.Get(__instance);
        if (state.Epoch != gate.Epoch)
        {
            state.Epoch = gate.Epoch;
            state.Revision = uint.MaxValue;
            state.NextSafetyRefresh = 0f;
        }

        float now = Time.unscaledTime;
        uint revision = zdo.DataRevision;
        // Both conditions must hold to skip. A new revision, or a passed deadline with the same
        // revision, runs the original.
        if (revision == state.Revision && now < state.NextSafetyRefresh)
        {
            RuntimeStats.Inc(ref RuntimeStats.ItemStandVisualSkips);
            return false;
        }

        // The revision and deadline advance only when the original runs.
        state.Revision = revision;
        state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
            now, RuntimeTuning.StaticVisualSafety, __instance.GetInstanceID());
        return true;
    }
}
