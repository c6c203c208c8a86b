/*
 * Replaces four CraftingStation range queries with prefixes that walk
 * VanillaCollectionRegistry.CraftingStations and compare squared distances against squared ranges,
 * which avoids a square root per station. Each prefix runs the original when its gate is off or
 * the registry list is null. Otherwise it produces the result itself, counts
 * CraftingQueryReplacements and returns false to skip the original. Comparisons are strict, so a
 * station exactly at range is excluded. For example, with range 20 the squared range is 400, and a
 * station 19 units away gives 361 and qualifies.
 */
using System.Collections.Generic;
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.CraftingStationOptimizations;

/// <summary>Squared-distance equivalents for vanilla linear CraftingStation range queries.</summary>
internal static class CraftingStationPatches
{
    /// <summary>
    /// One gate per patched query, each returned by the installer and checked at the start of its
    /// prefix.
    /// </summary>
    private static PatchRuntimeGate knownGate;
    private static PatchRuntimeGate haveGate;
    private static PatchRuntimeGate findGate;
    private static PatchRuntimeGate closestGate;

    internal static void Install(PatchInstaller installer)
    {
        knownGate = installer.Install(
            "CraftingStation.UpdateKnownStationsInRange squared-distance query",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.UpdateKnownStationsInRange),
                new[] { typeof(Player) }),
            AccessTools.Method(typeof(CraftingStationPatches), nameof(UpdateKnownStationsPrefix)),
            null, Launch.Settings.CraftingStationSquaredDistanceQueries, true, false);

        haveGate = installer.Install(
            "CraftingStation.HaveBuildStationInRange squared-distance query",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange),
                new[] { typeof(string), typeof(Vector3) }),
            AccessTools.Method(typeof(CraftingStationPatches), nameof(HaveBuildStationPrefix)),
            null, Launch.Settings.CraftingStationSquaredDistanceQueries, true, false);

        findGate = installer.Install(
            "CraftingStation.FindStationsInRange squared-distance query",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.FindStationsInRange),
                new[] { typeof(string), typeof(Vector3), typeof(float), typeof(List<CraftingStation>) }),
            AccessTools.Method(typeof(CraftingStationPatches), nameof(FindStationsPrefix)),
            null, Launch.Settings.CraftingStationSquaredDistanceQueries, true, false);

        closestGate = installer.Install(
            "CraftingStation.FindClosestStationInRange squared-distance query",
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.FindClosestStationInRange),
                new[] { typeof(string), typeof(Vector3), typeof(float) }),
            AccessTools.Method(typeof(CraftingStationPatches), nameof(FindClosestStationPrefix)),
            null, Launch.Settings.CraftingStationSquaredDistanceQueries, true, false);
    }

    // Original discovers every currently instantiated station whose own discover range covers
    // the player. The registry preserves list order.
    private static bool UpdateKnownStationsPrefix(Player player)
    {
        // A null player also falls back to the original.
        List<CraftingStation> stations = VanillaCollectionRegistry.CraftingStations;
        if (!(knownGate is { Enabled: true } && stations is not null) || player == null) return true;

        Vector3 playerPosition = player.transform.position;
        for (int i = 0; i < stations.Count; i++)
        {
            CraftingStation station = stations[i];
            if (station == null) continue;
            float range = station.m_discoverRange;
            // Stations with no positive discover range are skipped. For example, range 10 gives
            // 100, so a player 9.9 units away (98.01) is added.
            if (range > 0f && (station.transform.position - playerPosition).sqrMagnitude < range * range)
                player.AddKnownStation(station);
        }

        RuntimeStats.Inc(ref RuntimeStats.CraftingQueryReplacements);
        return false;
    }

    /// <summary>
    /// Returns the first station in list order that has a matching name and whose build range
    /// covers the point, or null if none does.
    /// </summary>
    private static bool HaveBuildStationPrefix(string name, Vector3 point, ref CraftingStation __result)
    {
        List<CraftingStation> stations = VanillaCollectionRegistry.CraftingStations;
        if (!(haveGate is { Enabled: true }) || stations is null) return true;

        for (int i = 0; i < stations.Count; i++)
        {
            CraftingStation station = stations[i];
            if (station == null || station.m_name != name) continue;
            // Non-positive ranges are skipped, because squaring a negative range would turn it
            // into a positive radius.
            float range = station.GetStationBuildRange();
            if (range <= 0f) continue;

            Vector3 build = point;
            // Copying the station's height into the point makes the test horizontal. For example,
            // a point 40 units above the station with equal X and Z gives distance 0.
            build.y = station.transform.position.y;
            if ((station.transform.position - build).sqrMagnitude < range * range)
            {
                __result = station;
                RuntimeStats.Inc(ref RuntimeStats.CraftingQueryReplacements);
                return false;
            }
        }

        // No station matched, so null is returned instead of running the original.
        __result = null;
        RuntimeStats.Inc(ref RuntimeStats.CraftingQueryReplacements);
        return false;
    }

    /// <summary>
    /// Appends matches to the caller's list in registry order and does not clear entries already
    /// there.
    /// </summary>
    private static bool FindStationsPrefix(string name, Vector3 point, float range,
        List<CraftingStation> stations)
    {
        List<CraftingStation> all = VanillaCollectionRegistry.CraftingStations;
        // A null output list falls back to the original.
        if (!(findGate is { Enabled: true } && all is not null) || stations is null) return true;
        // A zero, negative or NaN range adds nothing and still skips the original. A NaN range
        // already fails the range > 0 test.
        if (!(range > 0f) || float.IsNaN(range)) return false;

        float sqrRange = range * range;
        for (int i = 0; i < all.Count; i++)
        {
            CraftingStation station = all[i];
            if (station == null || station.m_name != name) continue;
            if ((station.transform.position - point).sqrMagnitude < sqrRange) stations.Add(station);
        }

        RuntimeStats.Inc(ref RuntimeStats.CraftingQueryReplacements);
        return false;
    }

    private static bool FindClosestStationPrefix(string name, Vector3 point, float range,
        ref CraftingStation __result)
    {
        List<CraftingStation> stations = VanillaCollectionRegistry.CraftingStations;
        if (!(closestGate is { Enabled: true }) || stations is null) return true;
        // A zero, negative or NaN range yields null without scanning the list.
        if (!(range > 0f) || float.IsNaN(range))
        {
            __result = null;
            return false;
        }

        float sqrRange = range * range;
        // The closest == null clause below lets the first in-range station be taken even before
        // best has been lowered.
        float best = float.PositiveInfinity;
        CraftingStation closest = null;
        for (int i = 0; i < stations.Count; i++)
        {
            CraftingStation station = stations[i];
            if (station == null || station.m_name != name) continue;
            float sqrDistance = (station.transform.position - point).sqrMagnitude;
            // Match the original list-order tie bias: a later equal distance never replaces an
            // earlier closest result.
            if (sqrDistance < sqrRange && (sqrDistance < best || closest == null))
            {
                closest = station;
                best = sqrDistance;
            }
        }

        // Null when no station with the name lies within range.
        __result = closest;
        RuntimeStats.Inc(ref RuntimeStats.CraftingQueryReplacements);
        return false;
    }
}
