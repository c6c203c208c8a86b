/*
 * Takes idle CraftingStations out of CraftingStation.Instances after their CustomUpdate, and lists
 * them again when PokeInUse or GetExtensions is called on them. Removed stations are tracked in
 * Sleepers. Wake and WakeAll re-add a station only if it is enabled, active in the hierarchy and
 * not already listed. RefreshDormancy prunes dead Sleepers while sleeping is allowed, and wakes
 * every sleeper once any of the three gates is off. Shutdown also wakes every sleeper.
 */
using System.Collections.Generic;
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.CraftingStationOptimizations;

/// <summary>
/// Optional CraftingStation non-CPU dormancy. The Update postfix removes only the adjacent
/// component when it has completed an ordinary idle cadence. Unlike the generic self-idling
/// components, CraftingStation has a global update registry and therefore has an explicit
/// wake path through PokeInUse and GetExtensions.
/// </summary>
internal static class CraftingStationDormancyPatches
{
    /// <summary>
    /// Holds only the stations that UpdatePostfix removed from Instances.
    /// </summary>
    private static readonly WeakUnityRegistry<CraftingStation> Sleepers = new WeakUnityRegistry<CraftingStation>();
    private static PatchRuntimeGate updateGate;
    private static PatchRuntimeGate pokeGate;
    private static PatchRuntimeGate extensionsGate;

    internal static void Install(PatchInstaller installer)
    {
        updateGate = installer.Install(
            "CraftingStation.CustomUpdate idle dormancy postfix",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.CustomUpdate),
                new[] { typeof(float), typeof(float) }), null,
            AccessTools.Method(typeof(CraftingStationDormancyPatches), nameof(UpdatePostfix)),
            Launch.Settings.CraftingStationIdleDormancy, true, true);

        pokeGate = installer.Install(
            "CraftingStation.PokeInUse wake hook",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.PokeInUse), System.Type.EmptyTypes),
            AccessTools.Method(typeof(CraftingStationDormancyPatches), nameof(PokePrefix)),
            null,
            Launch.Settings.CraftingStationIdleDormancy, true, true);

        extensionsGate = installer.Install(
            "CraftingStation.GetExtensions wake hook",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.GetExtensions), System.Type.EmptyTypes),
            AccessTools.Method(typeof(CraftingStationDormancyPatches), nameof(ExtensionsPrefix)),
            null,
            Launch.Settings.CraftingStationIdleDormancy, true, true);
    }

    /// <summary>
    /// True only when the dormancy postfix and both wake hooks are installed and enabled, so a
    /// station is never put to sleep without a way to wake it.
    /// </summary>
    private static bool CanSleep
    {
        get
        {
            return updateGate != null && pokeGate != null && extensionsGate != null &&
                   updateGate.Enabled && pokeGate.Enabled && extensionsGate.Enabled;
        }
    }

    /// <summary>
    /// All four conditions must hold before a station is removed: sleeping is allowed, the view is
    /// valid, both timers have reached their thresholds, and the in-use object is absent or
    /// inactive.
    /// </summary>
    private static void UpdatePostfix(CraftingStation __instance)
    {
        if (!CanSleep || __instance == null) return;
        if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
        // These two timers only reach their thresholds after an all-quiet original pass.
        if (__instance.m_useTimer < 1f || __instance.m_updateExtensionTimer < 2f) return;
        // In-use fires/friction/visual state remains on the untouched Unity Update path.
        if (__instance.m_inUseObject != null && __instance.m_inUseObject.activeSelf) return;

        // Remove succeeds only for a station that is still listed, so each actual removal is
        // recorded and counted exactly once.
        if (CraftingStation.Instances.Remove(__instance))
        {
            Sleepers.Add(__instance);
            RuntimeStats.Inc(ref RuntimeStats.CraftingStationDormantFrames);
        }
    }

    private static void PokePrefix(CraftingStation __instance)
    {
        if (__instance != null && CanSleep) Wake(__instance);
    }

    private static void ExtensionsPrefix(CraftingStation __instance)
    {
        if (__instance != null && CanSleep) Wake(__instance);
    }

    /// <summary>
    /// A station that is disabled or inactive is still dropped from Sleepers without being listed
    /// again.
    /// </summary>
    private static void Wake(CraftingStation station)
    {
        if (station.enabled && station.gameObject.activeInHierarchy && !CraftingStation.Instances.Contains(station))
            CraftingStation.Instances.Add(station);
        Sleepers.Remove(station);
    }

    /// <summary>
    /// Called when gate settings change. While sleeping is allowed it only drops dead entries;
    /// otherwise it restores every sleeper.
    /// </summary>
    internal static void RefreshDormancy()
    {
        if (CanSleep)
        {
            Sleepers.PruneDead();
        }
        else
        {
            WakeAll();
        }
    }

    internal static void Shutdown()
    {
        WakeAll();
    }

    private static void WakeAll()
    {
        // Uses the same listing conditions as Wake, then empties the registry whether or not each
        // station was re-added.
        Sleepers.ForEachAlive(s => { if (s.enabled && s.gameObject.activeInHierarchy && !CraftingStation.Instances.Contains(s)) CraftingStation.Instances.Add(s); });
        Sleepers.Clear();
    }
}
