/*
 * Two services cap render distances without overriding foreign edits: one for the grass clutter
 * distance, one for the camera cull distance of a configured decoration layer. Each remembers the
 * original value and its own written value, and checks once per second. Each stops writing once
 * another writer changes the value, until Restore resets it. Restore puts the original back only
 * if the live value still equals what was written. Both step aside entirely when disabled, in
 * conservative mode, in batch mode, or when one of several known visual or performance mods is
 * detected.
 */
using RalsaLia.Compatibility;
using RalsaLia.Config;
using RalsaLia.Core;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>
    /// Single-owner grass distance service. It owns ClutterSystem.m_distance while the value it wrote
    /// is unchanged; CameraLayerDistanceService owns the Camera.layerCullDistances entry for the
    /// user-selected render layer.
    /// </summary>
    internal static class GrassDistanceLimitService
    {
        /// <summary>
        /// The clutter instance the stored values belong to; a new instance triggers Restore before
        /// any reuse.
        /// </summary>
        private static ClutterSystem current;
        private static float original;
        private static float written;
        private static bool owns;
        /// <summary>
        /// Set once a foreign change is detected; ticks do nothing until Restore clears it.
        /// </summary>
        private static bool yieldedToForeign;
        private static float nextTick;

        internal static void Tick(OptimizerConfig config)
        {
            if (config == null || !config.Enabled.Value || config.ConservativeMode.Value || !config.GrassDistanceCeiling.Value
                || Application.isBatchMode
                || ModCompatibility.AbsoluteOverhaulInstalled
                || ModCompatibility.ValheimEnhancedEditionInstalled
                || ModCompatibility.FarLandsInstalled
                || ModCompatibility.ValheimCommunityPatchInstalled
                || ModCompatibility.ValheimPerformanceFixesInstalled
                || ModCompatibility.ValheimPerformanceOverhaulInstalled)
            {
                // Called every frame while disabled; this is cheap because Restore only writes
                // when it still owns an unchanged value.
                Restore();
                return;
            }

            ClutterSystem instance = ClutterSystem.instance;
            if (!ReferenceEquals(current, instance))
            {
                Restore();
                current = instance;
            }
            if (instance == null || yieldedToForeign || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;

            // The live value no longer matches the one written here, so another writer took over;
            // this service yields without restoring.
            if (owns && !Mathf.Approximately(instance.m_distance, written))
            {
                owns = false;
                yieldedToForeign = true;
                return;
            }
            if (!owns)
            {
                original = instance.m_distance;
                // A non-positive distance is left alone and sampled again on the next one-second
                // tick.
                if (original <= 0f) return;
            }
            // The cap is clamped to 16–40 and never raises the distance. Original 60 with a
            // setting of 100 gives 40; a setting of 10 gives 16.
            float desired = Mathf.Min(original, Mathf.Clamp(config.GrassMaximumDistance.Value, 16f, 40f));
            // If the cap equals the original, for example original 30 with cap 40, nothing is
            // written and any earlier write is undone.
            if (Mathf.Approximately(desired, original))
            {
                if (owns) instance.m_distance = original;
                owns = false;
                return;
            }
            if (owns && Mathf.Approximately(instance.m_distance, desired)) return;
            instance.m_distance = desired;
            written = desired;
            owns = true;
        }
        internal static void Restore()
        {
            // The original is only restored if the value still equals the one written here, so a
            // foreign change is never overwritten.
            if (owns && current != null && Mathf.Approximately(current.m_distance, written)) current.m_distance = original;
            current = null;
            owns = false;
            yieldedToForeign = false;
            nextTick = 0f;
        }
    }

    /// <summary>
    /// Caps the cull distance of one named layer on the main camera, with the same ownership and
    /// yield rules as the grass service.
    /// </summary>
    internal static class CameraLayerDistanceService
    {
        private static Camera camera;
        /// <summary>
        /// -1 means no layer is resolved; Restore checks it before indexing.
        /// </summary>
        private static int layer = -1;
        private static float original;
        private static float written;
        private static bool owns;
        private static bool yielded;
        private static float nextTick;

        internal static void Tick(OptimizerConfig config)
        {
            if (config == null || !config.Enabled.Value || config.ConservativeMode.Value || !config.CameraDecorationCull.Value
                || Application.isBatchMode
                || Player.m_localPlayer == null || ZNetScene.instance == null
                || ModCompatibility.FarLandsInstalled
                || ModCompatibility.ValheimPerformanceFixesInstalled
                || ModCompatibility.ValheimEnhancedEditionInstalled
                || ModCompatibility.ValheimPerformanceOverhaulInstalled
                || ExternalVisualModCatalog.CameraOwnerDetected)
            { Restore(); return; }
            if (Time.unscaledTime < nextTick) return;

            Camera current = Utils.GetMainCamera();
            if (!ReferenceEquals(current, camera)) { Restore(); camera = current; }
            nextTick = Time.unscaledTime + 1f;
            if (current == null) return;

            string layerName = config.CameraDecorationLayer.Value ?? string.Empty;
            // The layer name is resolved again on every tick, so renaming the setting takes effect
            // on the next check.
            int resolved = LayerMask.NameToLayer(layerName);
            if (resolved < 0 || resolved > 31) { Restore(); nextTick = Time.unscaledTime + 1f; return; }
            // Switching layers restores the old layer first. Restore clears the camera, so it is
            // set again here.
            if (layer != resolved) { Restore(); camera = current; layer = resolved; }
            if (yielded) return;
            nextTick = Time.unscaledTime + 1f;

            float[] distances = current.layerCullDistances;
            // Anything other than one entry per Unity layer is skipped without taking ownership.
            if (distances == null || distances.Length != 32) return;
            if (owns && !Mathf.Approximately(distances[layer], written))
            {
                owns = false;
                yielded = true;
                return;
            }
            if (!owns) original = distances[layer];
            float metric = Mathf.Clamp(config.CameraDecorationCullMetres.Value, 40f, 200f);
            // Zero means the layer uses the camera far plane, so the metric is applied directly.
            // Original 0 with a setting of 300 becomes 200; original 150 with a setting of 100
            // becomes 100.
            float desired = original <= 0f ? metric : Mathf.Min(original, metric);
            if (Mathf.Approximately(desired, original))
            {
                if (owns) { distances[layer] = original; current.layerCullDistances = distances; }
                owns = false;
                return;
            }
            if (owns && Mathf.Approximately(distances[layer], desired)) return;
            distances[layer] = desired;
            // The edited array is written back through the property so the camera uses the new
            // distance.
            current.layerCullDistances = distances;
            written = desired;
            owns = true;
        }
        internal static void Restore()
        {
            if (owns && camera != null && layer >= 0)
            {
                float[] distances = camera.layerCullDistances;
                // Restores only when this layer still holds the written value, leaving other
                // writers' edits in place.
                if (distances != null && distances.Length == 32 && Mathf.Approximately(distances[layer], written))
                {
                    distances[layer] = original;
                    camera.layerCullDistances = distances;
                }
            }
            camera = null; layer = -1; owns = false; yielded = false; nextTick = 0f;
        }
    }
}
