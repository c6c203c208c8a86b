/*
 * Lowers the main camera's cull distance for one named layer to a configured ceiling, checking at
 * most once per second. The layer's prior value is saved when ownership begins, and Restore puts
 * it back only if the layer still holds the value written here. When another writer changes that
 * value, ownership is dropped and the service yields until Restore resets it. Restore also runs
 * when the feature is off, a competing mod or camera owner is detected, the camera changes or the
 * layer changes.
 */
using RalsaLia.Compatibility;
using RalsaLia.Config;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>
    /// Optional per-layer cull distance for the main camera. Writes the configured layer's distance only while
    /// the value is still the one this service last wrote, and restores the original value when released.
    /// </summary>
    internal static class CameraLayerDistanceService
    {
        private static Camera camera;
        private static int layer = -1;
        private static float original, written;
        private static bool owns, yielded;
        private static float nextTick;

        internal static void Tick(OptimizerConfig config)
        {
            if (!(config != null && config.Enabled.Value && !config.ConservativeMode.Value && config.CameraDecorationCull.Value && !Application.isBatchMode && Player.m_localPlayer != null && ZNetScene.instance != null) || ModCompatibility.ValheimPerformanceFixesInstalled || ExternalVisualModCatalog.CameraOwnerDetected) { Restore(); return; }
            Camera cam = Utils.GetMainCamera();
            // A different camera means the claim on the old camera is released before the new one
            // is tracked.
            if (!ReferenceEquals(camera, cam)) { Restore(); camera = cam; }
            if (cam == null || yielded || Time.unscaledTime < nextTick) return;

            nextTick = Time.unscaledTime + 1.0f;
            string name = config.CameraDecorationLayer.Value ?? string.Empty;
            int desiredLayer = LayerMask.NameToLayer(name);
            // An unknown layer name yields -1 and releases any existing claim.
            if (desiredLayer < 0 || desiredLayer > 31) { Restore(); return; }
            if (layer != desiredLayer)
            {
                Restore();
                camera = cam;
                layer = desiredLayer;
            }
            float[] distances = cam.layerCullDistances;
            if (distances == null || distances.Length != 32) return;
            if (owns && !Mathf.Approximately(distances[layer], written)) { owns = false; yielded = true; return; }
            if (!owns) original = distances[layer];

            float configured = Mathf.Clamp(config.CameraDecorationCullMetres.Value, 40f, 200f);
            // A distance of 0 makes Unity use the far clip plane, so the ceiling is applied
            // directly; otherwise the smaller value wins: an original of 300 with 150 configured
            // writes 150, while an original of 100 leaves 100 and restores.
            float next = original <= 0f ? configured : Mathf.Min(original, configured);
            if (Mathf.Approximately(next, original)) { Restore(); return; }
            distances[layer] = next;
            cam.layerCullDistances = distances;
            written = next;
            owns = true;
        }

        internal static void Restore()
        {
            if (owns && camera != null && layer >= 0)
            {
                float[] distances = camera.layerCullDistances;
                if (distances != null && distances.Length == 32 && Mathf.Approximately(distances[layer], written))
                { distances[layer] = original; camera.layerCullDistances = distances; }
            }
            camera = null;
            layer = -1;
            owns = false;
            yielded = false;
            nextTick = 0f;
        }
    }
}
