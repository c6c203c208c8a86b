/*
 * Counts camera-cache uses and checks every 32nd one to confirm the cached camera is the same
 * object as the live camera. The first mismatch switches caching off until Reset. Each cache use
 * calls ShouldCheckCamera, and VerifyCamera runs only on sampled uses. BuildDiagnosticReport reads
 * the same shared counters.
 */
using System.Text;
using UnityEngine;

namespace RalsaLia.Core
{
    internal static class CacheVerification
    {
        private static int cameraHits;
        private static int cameraChecks;
        private static int cameraDivergences;
        private static bool cameraCacheDisabled;

        internal static bool CameraCacheAllowed { get { return !cameraCacheDisabled; } }

        internal static bool ShouldCheckCamera()
        {
            cameraHits++;
            // The mask of 31 makes hits 32, 64, 96 and so on return true. Once caching is
            // disabled, no more samples are taken, but hits keep counting.
            return !cameraCacheDisabled && (cameraHits & 31) == 0;
        }

        internal static bool VerifyCamera(Camera cached, Camera live)
        {
            cameraChecks++;
            if (ReferenceEquals(cached, live))
            {
                return true;
            }

            cameraDivergences++;
            // The disable is sticky: no later matching check re-enables caching, and only Reset
            // clears it along with all counters.
            cameraCacheDisabled = true;
            Launch.LogWarning("BCO camera cache disabled: camera identity changed within a sampled frame; live camera fallback retained.");
            return false;
        }

        internal static void Reset()
        {
            cameraHits = 0;
            cameraChecks = 0;
            cameraDivergences = 0;
            cameraCacheDisabled = false;
        }

        internal static string BuildDiagnosticReport()
        {
            var report = new StringBuilder(192);
            report.AppendLine("scope=BCO_OWN_PURE_CAMERA_IDENTITY_ONLY");
            report.AppendLine("vanillaGameplayMethodsReExecuted=0");
            report.Append("cameraMemoization=").AppendLine(cameraCacheDisabled ? "DISABLED_FALLBACK" : "ELIGIBLE");
            report.Append("cameraCacheHits=").Append(cameraHits).AppendLine();
            report.Append("cameraVerificationSamples=").Append(cameraChecks).AppendLine();
            report.Append("cameraIdentityDivergences=").Append(cameraDivergences).AppendLine();
            return report.ToString();
        }
    }
}
