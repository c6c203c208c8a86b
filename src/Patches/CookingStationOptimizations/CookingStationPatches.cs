/*
 * Skips CookingStation.UpdateVisual calls whose inputs match those seen by the last call that ran.
 * A Harmony prefix keeps one State per station holding the ZDO data revision, the fire, fuel and
 * useFuel flags, the slots array reference, and each slot's item name and status. It returns false
 * to skip the original when these still match and a staggered safety deadline has not passed.
 * Otherwise it records the new values and lets the original run. EnsureArrays must run before any
 * comparison so that the cached arrays match the current slot count.
 */
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.CookingStationOptimizations;

internal static class CookingStationPatches
{
    /// <summary>
    /// Cached inputs from the last UpdateVisual call that was allowed to run. The Items and
    /// Statuses arrays are also refreshed on calls that are skipped.
    /// </summary>
    private sealed class State
    {
        internal int Epoch;
        internal int[] SlotKeyHashes;
        internal int[] StatusKeyHashes;
        internal string[] Items;
        internal int[] Statuses;
        internal bool HasValue;
        internal bool FireLit;
        internal bool HasFuel;
        internal bool UseFuel;
        /// <summary>
        /// Held as a plain reference and compared with ==, so replacing the m_slots array counts as
        /// a change even if the new array has equal contents.
        /// </summary>
        internal object SlotsReference;
        /// <summary>
        /// Starts at uint.MaxValue because no revision has been seen yet. HasValue being false
        /// still forces the first call through.
        /// </summary>
        internal uint Revision = uint.MaxValue;
        internal float NextSafetyRefresh;
    }

    private static PatchRuntimeGate gate;

    internal static void Install(PatchInstaller installer)
    {
        gate = installer.Install(
            "CookingStation.UpdateVisual signature gate",
            AccessTools.Method(typeof(CookingStation), nameof(CookingStation.UpdateVisual),
                new[] { typeof(bool) }),
            AccessTools.Method(typeof(CookingStationPatches), nameof(Prefix)),
            null,
            Launch.Settings.CookingStationVisual,
            true,
            false);
    }

    /// <summary>
    /// Returning true runs the original UpdateVisual and returning false skips it. Any missing
    /// view, ZDO or slots array falls back to running it.
    /// </summary>
    private static bool Prefix(CookingStation __instance, bool fireLit)
    {
        if (gate is null || !gate.Enabled || __instance == null) return true;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_slots == null) return true;
        ZDO zdo = __instance.m_nview.GetZDO();
        if (zdo is null) return true;

        State state = WeakStateStore<CookingStation, State>.Get(__instance);
        // A new gate epoch discards the cached signature, so the next call runs the original.
        if (state.Epoch != gate.Epoch)
        {
            state.Epoch = gate.Epoch;
            state.HasValue = false;
            state.Revision = uint.MaxValue;
            state.NextSafetyRefresh = 0f;
        }
        EnsureArrays(state, __instance.m_slots.Length);

        float now = Time.unscaledTime;
        uint revision = zdo.DataRevision;
        bool structurallyValid = state.SlotsReference == __instance.m_slots &&
                                 state.UseFuel == __instance.m_useFuel;
        // Fast path: if nothing cached has moved and the deadline has not passed, the original is
        // skipped without reading any slot keys.
        if (state.HasValue && state.Revision == revision && state.FireLit == fireLit &&
            structurallyValid && now < state.NextSafetyRefresh)
        {
            RuntimeStats.Inc(ref RuntimeStats.CookingStationVisualSkips);
            return false;
        }

        // Once a revision changes, compare only the authoritative visual key families.
        bool changed = !state.HasValue || state.FireLit != fireLit || !structurallyValid;
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        bool hasFuel = fuel > 0f;
        if (!state.HasValue || state.HasFuel != hasFuel) changed = true;

        // Every slot is read even after a change is found, so the cached arrays always hold the
        // latest ZDO values.
        for (int i = 0; i < state.Items.Length; i++)
        {
            string item = zdo.GetString(state.SlotKeyHashes[i], "");
            int status = zdo.GetInt(state.StatusKeyHashes[i], 0);
            if (!string.Equals(item, state.Items[i], System.StringComparison.Ordinal) ||
                status != state.Statuses[i])
            {
                changed = true;
            }
            state.Items[i] = item;
            state.Statuses[i] = status;
        }

        // The revision is stored even when the call is skipped below. A later call with the same
        // revision can then take the fast path.
        state.Revision = revision;
        // The revision moved but no visual key changed, so the original is still skipped until the
        // safety deadline.
        if (!changed && now < state.NextSafetyRefresh)
        {
            RuntimeStats.Inc(ref RuntimeStats.CookingStationVisualSkips);
            return false;
        }

        state.FireLit = fireLit;
        state.HasFuel = hasFuel;
        state.UseFuel = __instance.m_useFuel;
        state.SlotsReference = __instance.m_slots;
        state.HasValue = true;
        // Even an unchanging station re-runs the original once this deadline passes.
        state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
            now, RuntimeTuning.VisualSafety, __instance.GetInstanceID());
        return true;
    }

    private static void EnsureArrays(State state, int count)
    {
        // For example, three slots produce the keys "slot0" to "slot2" and "slotstatus0" to
        // "slotstatus2", hashed once and reused. A change in slot count rebuilds all four arrays.
        if (state.Items != null && state.Items.Length == count) return;
        state.SlotKeyHashes = new int[count];
        state.StatusKeyHashes = new int[count];
        state.Items = new string[count];
        state.Statuses = new int[count];
        for (int i = 0; i < count; i++)
        {
            state.SlotKeyHashes[i] = ("slot" + i).GetStableHashCode();
            state.StatusKeyHashes[i] = ("slotstatus" + i).GetStableHashCode();
        }

        // Force one redraw after the arrays are rebuilt so changes are not hidden by
        // signature equality.
        state.HasValue = false;
    }
}
