/*
 * Replaces StationExtension.OtherExtensionInRange(float) with a Harmony prefix that scans a shared
 * registry list of station extensions, compares squared distances against the squared radius, sets
 * the result itself and skips the original. The original still runs whenever the gate is missing
 * or off, the registry list is null, or the instance is null.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.StationExtensionOptimizations
{
    internal static class StationExtensionPatches
    {
        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "StationExtension.OtherExtensionInRange squared-distance query",
                AccessTools.Method(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange),
                    new[] { typeof(float) }),
                prefix: AccessTools.Method(typeof(StationExtensionPatches), nameof(Prefix)),
                enabled: Launch.Settings.StationExtensionSquaredDistanceQuery,
                required: false);
        }

        private static bool Prefix(StationExtension __instance, float radius, ref bool __result)
        {
            List<StationExtension> extensions = VanillaCollectionRegistry.StationExtensions;
            if (gate == null || !gate.Enabled || extensions == null ||
                __instance == null)
                return true;

            // NaN intentionally returns vanilla's false result without enumerating
            // the whole registry. A non-positive radius has the same explicit result.
            if (!(radius > 0f) || float.IsNaN(radius))
            {
                __result = false;
                return false;
            }

            // Squaring once lets each candidate be tested with sqrMagnitude and no square root.
            // The strict < keeps the boundary out: with radius 5, an extension exactly (3,4,0)
            // away gives 25, which is not < 25, so it is not in range.
            float rangeSquared = radius * radius;
            Vector3 origin = __instance.transform.position;
            for (int i = 0; i < extensions.Count; i++)
            {
                var extension = extensions[i];
                // Null or destroyed entries are skipped, and so is the querying extension itself,
                // so it never counts as its own neighbour.
                if (extension == null || extension == __instance) continue;
                if ((extension.transform.position - origin).sqrMagnitude < rangeSquared)
                {
                    __result = true;
                    // The found and not-found outcomes both count as a replaced query. The early
                    // radius rejection and the pass-through cases leave the counter alone.
                    RuntimeStats.Inc(ref RuntimeStats.StationExtensionQueryReplacements);
                    return false;
                }
            }
            __result = false;
            RuntimeStats.Inc(ref RuntimeStats.StationExtensionQueryReplacements);
            return false;
        }
    }
}
