using RalsaLia.Compatibility;
using RalsaLia.Config;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>
    /// Optional grass distance ceiling. Clips the existing ClutterSystem distance only when the user opts in,
    /// conservative mode is off, no competing performance mod is present, and the current value is still the
    /// one this service last wrote; a foreign write makes it yield until the next restore.
    /// </summary>
    internal static class GrassDistanceLimitService
    {
        private static ClutterSystem current;
        private static float original, written;
        private static bool owns, yieldedToForeign;
        private static float nextTick;

        internal static void Tick(OptimizerConfig config)
        {
            // Any disqualifying condition restores the original distance. The
            // ValheimPerformanceFixes check forces a restore even when everything else allows the
            // ceiling.
            if (!(config != null && config.Enabled.Value && !config.ConservativeMode.Value && config.GrassDistanceCeiling.Value && !Application.isBatchMode && !ModCompatibility.ValheimCommunityPatchInstalled) || ModCompatibility.ValheimPerformanceFixesInstalled) { Restore(); return; }
            ClutterSystem cs = ClutterSystem.instance;
            // A new ClutterSystem instance releases the old one before it is tracked.
            if (!ReferenceEquals(current, cs)) { Restore(); current = cs; }
            if (cs == null || yieldedToForeign || Time.unscaledTime < nextTick) return;

            nextTick = Time.unscaledTime + 1.0f;
            // Another writer changed the distance after this service did. Stay hands-off until
            // Restore, which runs on disable or instance change.
            if (owns && !Mathf.Approximately(cs.m_distance, written)) { owns = false; yieldedToForeign = true; return; }
            if (!owns)
            {
                original = cs.m_distance;
                // Captured only while not owning, so it holds the pre-write value. Non-positive
                // distances are left alone.
                if (original <= 0f) return;
            }

            // Only ever lowers the distance. Original 60 with setting 30 gives 30. Original 25
            // gives 25, which equals the original, so ownership is released.
            float ceiling = Mathf.Clamp(config.GrassMaximumDistance.Value, 16f, 40f);
            float next = Mathf.Min(original, ceiling);
            if (Mathf.Approximately(next, original)) { Restore(); return; }
            cs.m_distance = next;
            written = next;
            owns = true;
        }

        internal static void Restore()
        {
            // Writes back only if the value is still the one written here.
            if (owns && current != null && Mathf.Approximately(current.m_distance, written)) current.m_distance = original;
            current = null;
            owns = false;
            yieldedToForeign = false;
            nextTick = 0f;
        }
    }
}
