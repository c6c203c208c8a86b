using RalsaLia.Compatibility;
using RalsaLia.Core;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>
    /// Per-frame main-camera cache for the LightLod hot path only. The cached camera is reused within the same
    /// Unity frame while it stays enabled and active; the reference point is read from the live transform.
    /// </summary>
    internal static class FrameCameraSnapshot
    {
        private static Camera sampledCamera;
        private static int sampledFrame = -1;
        private static int hits, misses;

        /// <summary>
        /// Uses the camera position in free-fly or when there is no local player, otherwise the
        /// player position. Returns false with a zero point when no camera resolves.
        /// </summary>
        internal static bool TryGetLightReferencePoint(out Vector3 point)
        {
            Camera cam = ResolveCamera();
            if (cam == null) { point = Vector3.zero; return false; }
            Player player = Player.m_localPlayer;
            point = (GameCamera.InFreeFly() || player == null) ? cam.transform.position : player.transform.position;
            return true;
        }

        /// <summary>
        /// The cache is valid only within one Time.frameCount and while the camera stays enabled
        /// and active. A destroyed camera compares equal to null through Unity's overloaded ==.
        /// </summary>
        private static Camera ResolveCamera()
        {
            int frame = Time.frameCount;
            // The same-frame cache is only used when allowed and no external mod owns the camera; otherwise every
            // access resolves the current main camera.
            bool trustedSnapshot = CacheVerification.CameraCacheAllowed && !ExternalVisualModCatalog.CameraOwnerDetected;
            // Clearing here keeps a stale snapshot from being reused once caching is allowed
            // again.
            if (!trustedSnapshot) Invalidate();
            Camera cam;
            if (trustedSnapshot && sampledFrame == frame && sampledCamera != null && sampledCamera.enabled && sampledCamera.gameObject.activeInHierarchy)
            {
                // Periodically verify the cached camera against the live main camera.
                if (CacheVerification.ShouldCheckCamera())
                {
                    Camera verification = Utils.GetMainCamera();
                    // On a mismatch the cache is cleared and the live camera returned. This counts
                    // as neither a hit nor a miss.
                    if (!CacheVerification.VerifyCamera(sampledCamera, verification)) { sampledCamera = null; sampledFrame = -1; return verification; }
                }
                hits++;
                return sampledCamera;
            }
            misses++;
            cam = Utils.GetMainCamera();
            // Only a usable camera is cached. Otherwise the next access resolves again.
            if (trustedSnapshot && cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
            {
                sampledCamera = cam;
                sampledFrame = frame;
            }
            else { sampledCamera = null; sampledFrame = -1; }
            return cam;
        }

        internal static void Invalidate()
        {
            sampledCamera = null;
            sampledFrame = -1;
        }

        /// <summary>Cache hit/miss diagnostics; no identity, path, or content.</summary>
        internal static string BuildDiagnosticReport()
        {
            return "scope=BCO_LIGHTLOD_ONLY\nreferencePoint=LIVE_TRANSFORM_EACH_ACCESS\ncameraFrameHits=" + hits + "\ncameraFrameMisses=" + misses + "\ncacheWindow=SAME_UNITY_FRAME\n";
        }
    }
}
