/*
 * Supplies light LOD scoring with a reference point: the local player's position, or the camera's
 * position in free fly or when there is no player. The main camera is cached for the rest of the
 * Unity frame. The cache is bypassed and cleared whenever verification disallows it or a camera
 * owner is detected, and periodic checks against a fresh lookup drop a stale entry. Hit and miss
 * counts feed the report.
 */
using RalsaLia.Core;
using RalsaLia.Compatibility;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>Per-frame camera snapshot for LightLod distance scoring.</summary>
    internal static class FrameCameraSnapshot
    {
        private static Camera sampledCamera;
        /// <summary>
        /// -1 never equals Time.frameCount, so it marks the cache as empty.
        /// </summary>
        private static int sampledFrame = -1;
        private static int hits;
        private static int misses;

        internal static bool TryGetLightReferencePoint(out Vector3 point)
        {
            Camera camera = ResolveCamera();
            // Returns false with a zero point when no main camera resolves.
            if (camera == null) { point = Vector3.zero; return false; }
            Player player = Player.m_localPlayer;
            point = GameCamera.InFreeFly() || player == null
                ? camera.transform.position
                : player.transform.position;
            return true;
        }

        private static Camera ResolveCamera()
        {
            int frame = Time.frameCount;
            bool cacheAllowed = CacheVerification.CameraCacheAllowed &&
                !ExternalVisualModCatalog.CameraOwnerDetected;
            // A disallowed cache is emptied at once, so an entry stored earlier cannot be reused
            // once caching is enabled again.
            if (!cacheAllowed) Invalidate();
            if (cacheAllowed && sampledFrame == frame &&
                sampledCamera != null && sampledCamera.enabled &&
                sampledCamera.gameObject.activeInHierarchy)
            {
                if (CacheVerification.ShouldCheckCamera())
                {
                    Camera fresh = Utils.GetMainCamera();
                    // On a mismatch the entry is dropped and the fresh camera is returned without
                    // counting a hit.
                    if (!CacheVerification.VerifyCamera(sampledCamera, fresh))
                    { sampledCamera = null; sampledFrame = -1; return fresh; }
                }
                hits++;
                return sampledCamera;
            }

            misses++;
            Camera resolved = Utils.GetMainCamera();
            // Only an enabled, active camera is stored; any other result clears the entry but is
            // still returned.
            if (cacheAllowed && resolved != null && resolved.enabled &&
                resolved.gameObject.activeInHierarchy)
            {
                sampledCamera = resolved;
                sampledFrame = frame;
            }
            else
            {
                sampledCamera = null;
                sampledFrame = -1;
            }
            return resolved;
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
                "cameraFrameHits=" + hits + "\ncameraFrameMisses=" + misses +
                "\ncacheWindow=SAME_UNITY_FRAME\n";
        }
    }
}
