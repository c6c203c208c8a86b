/*
 * Gives light LOD code a reference point near the player or the camera, reusing the main Camera
 * lookup within one Unity frame. The cache is bypassed and cleared when camera caching is
 * disallowed or another mod owns the camera. Periodic verification compares the cached camera with
 * a fresh lookup and drops it on mismatch. Hit and miss counts feed the diagnostic report.
 */
using RalsaLia.Compatibility;
using RalsaLia.Core;
using RalsaLia.Patches.ArmorStandOptimizations;
using RalsaLia.Patches.CraftingStationOptimizations;
using RalsaLia.Patches.FireplaceOptimizations;
using RalsaLia.Patches.LightFlickerOptimizations;
using RalsaLia.Patches.PieceOptimizations;
using RalsaLia.Patches.TeleportWorldOptimizations;
using RalsaLia.Patches.VisEquipmentOptimizations;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>Per-frame main camera cache for Light LOD work.
    /// The reference position is read from the live transform on each access;
    /// only the Camera object is reused within the same frame.</summary>
    internal static class FrameCameraSnapshot
    {
        private static int sampledFrame = -1;
        private static Camera sampledCamera;
        private static int hits, misses;

        internal static bool TryGetLightReferencePoint(out Vector3 point)
        {
            Camera camera = ResolveCamera();
            if (camera == null)
            {
                point = Vector3.zero;
                return false;
            }

            // The player's position is used unless the camera is in free-fly or no local player
            // exists; then the camera position is used.
            Player player = Player.m_localPlayer;
            point = GameCamera.InFreeFly() || player == null
                ? camera.transform.position
                : player.transform.position;
            return true;
        }

        private static Camera ResolveCamera()
        {
            int frame = Time.frameCount;
            bool foreignCamera = !CacheVerification.CameraCacheAllowed
                || ExternalVisualModCatalog.CameraOwnerDetected;
            // A foreign camera owner always clears the cache, so nothing stale is returned once
            // caching becomes allowed again.
            if (foreignCamera) Invalidate();
            if (!foreignCamera && sampledFrame == frame && sampledCamera != null
                && sampledCamera.enabled
                && sampledCamera.gameObject.activeInHierarchy)
            {
                if (CacheVerification.ShouldCheckCamera())
                {
                    Camera fresh = Utils.GetMainCamera();
                    // On a mismatch the fresh camera is returned and the cache is emptied, so the
                    // next call does a full lookup.
                    if (!CacheVerification.VerifyCamera(sampledCamera, fresh))
                    {
                        sampledCamera = null;
                        sampledFrame = -1;
                        return fresh;
                    }
                }
                hits++;
                return sampledCamera;
            }
            misses++;
            Camera cached = Utils.GetMainCamera();
            // Only an enabled, active camera is cached; otherwise the lookup result is returned
            // uncached and the next call looks up again.
            if (!foreignCamera && cached != null && cached.enabled
                && cached.gameObject.activeInHierarchy)
            {
                sampledCamera = cached;
                sampledFrame = frame;
            }
            else { sampledCamera = null; sampledFrame = -1; }
            return cached;
        }

        internal static void Invalidate()
        {
            sampledCamera = null;
            sampledFrame = -1;
        }

        internal static string BuildDiagnosticReport()
        {
            return "scope=BCO_LIGHTLOD_ONLY\n" +
                "referencePoint=LIVE_TRANSFORM_EACH_ACCESS\n" +
                "cameraFrameHits=" + hits + "\n" +
                "cameraFrameMisses=" + misses + "\n" +
                "cacheWindow=SAME_UNITY_FRAME\n";
        }
    }
}
