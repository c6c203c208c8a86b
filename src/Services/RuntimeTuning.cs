/*
 * Recomputes cached tuning values from OptimizerConfig on each Refresh call. Every field is zero
 * until the first Refresh. Rates become seconds through IntervalFromRate, which returns 1 /
 * max(0.01, rate); a rate of 4 gives 0.25 s, and a rate of 0 gives 100 s.
 */
using RalsaLia.Config;
using UnityEngine;

namespace RalsaLia.Services
{
    internal static class RuntimeTuning
    {
        internal static float VisualSafety;
        internal static float StaticVisualSafety;
        internal static float ArmorClothInterval;
        internal static float LightNearSqr, LightMidSqr, LightFarSqr;
        internal static float LightMidInterval, LightFarInterval, LightDistantInterval, LightDistanceCheckInterval;
        internal static float LightLodDecisionInterval;
        internal static int LightLodChecksPerFrame;
        internal static float SmokeRendererInterval, WindmillAudioInterval, VagonAudioInterval;

        internal static void Refresh(OptimizerConfig c)
        {
            // Floors of 5 s and 10 s apply whatever the configured values are.
            VisualSafety = Mathf.Max(5f, c.VisualSafetyRefreshSeconds.Value);
            StaticVisualSafety = Mathf.Max(10f, c.StaticVisualSafetyRefreshSeconds.Value);
            // Combined with the floors above, conservative mode pins these values at exactly 5 s
            // and 10 s.
            if (c.ConservativeMode.Value)
            {
                VisualSafety = Mathf.Min(VisualSafety, 5f);
                StaticVisualSafety = Mathf.Min(StaticVisualSafety, 10f);
            }
            ArmorClothInterval = UpdateRateLimiter.IntervalFromRate(c.ArmorStandClothRate.Value);
            // Forces the distances to be non-decreasing. For example, near 20, mid 10 and far 50
            // become 20, 20 and 50.
            float near = Mathf.Max(0f, c.LightFlickerNearDistance.Value), mid = Mathf.Max(near, c.LightFlickerMidDistance.Value), far = Mathf.Max(mid, c.LightFlickerFarDistance.Value);
            // Stored squared, which allows comparisons against squared magnitudes.
            LightNearSqr = near*near; LightMidSqr = mid*mid; LightFarSqr = far*far;
            LightMidInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerMidRate.Value);
            LightFarInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerFarRate.Value);
            LightDistantInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerDistantRate.Value);
            LightDistanceCheckInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerDistanceCheckRate.Value);
            LightLodDecisionInterval = UpdateRateLimiter.IntervalFromRate(c.LightLodDistanceCheckRate.Value);
            // Clamped to 32–4096. The LightLod scheduler then caps its per-frame decisions at this
            // value.
            LightLodChecksPerFrame = Mathf.Clamp(c.LightLodChecksPerFrame.Value, 32, 4096);
            SmokeRendererInterval = UpdateRateLimiter.IntervalFromRate(c.SmokeRendererRate.Value);
            WindmillAudioInterval = UpdateRateLimiter.IntervalFromRate(c.WindmillAudioRate.Value);
            VagonAudioInterval = UpdateRateLimiter.IntervalFromRate(c.VagonAudioRate.Value);
        }
    }
}
