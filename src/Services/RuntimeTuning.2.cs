/*
 * Turns OptimizerConfig values into bounded static intervals and squared distances, which other
 * services read between calls to Refresh. Rates become seconds through
 * UpdateRateLimiter.IntervalFromRate.
 */
using RalsaLia.Config;
using UnityEngine;

namespace RalsaLia.Services;

internal static class RuntimeTuning
{
    internal static float VisualSafety;
    internal static float StaticVisualSafety;
    internal static float ArmorClothInterval;
    internal static float LightNearSqr, LightMidSqr, LightFarSqr;
    internal static float LightMidInterval, LightFarInterval, LightDistantInterval;
    internal static float LightDistanceCheckInterval;
    internal static float LightLodDecisionInterval;
    internal static int LightLodChecksPerFrame;
    internal static float SmokeRendererInterval, WindmillAudioInterval, VagonAudioInterval;

    internal static void Refresh(OptimizerConfig c)
    {
        VisualSafety = Mathf.Max(5f, c.VisualSafetyRefreshSeconds.Value);
        StaticVisualSafety = Mathf.Max(10f, c.StaticVisualSafetyRefreshSeconds.Value);
        // Combined with the floors above, conservative mode pins the two safety periods to exactly
        // 5 and 10 seconds.
        if (c.ConservativeMode.Value)
        {
            VisualSafety = Mathf.Min(VisualSafety, 5f);
            StaticVisualSafety = Mathf.Min(StaticVisualSafety, 10f);
        }
        ArmorClothInterval = UpdateRateLimiter.IntervalFromRate(c.ArmorStandClothRate.Value);
        float near = Mathf.Max(0f, c.LightFlickerNearDistance.Value);
        // Forces near ≤ mid ≤ far. For example, near 10 with mid set to 5 gives a mid of 10, so
        // the distance bands never overlap backwards.
        float mid = Mathf.Max(near, c.LightFlickerMidDistance.Value);
        float far = Mathf.Max(mid, c.LightFlickerFarDistance.Value);
        // Stored squared so callers can compare against sqrMagnitude without a square root.
        LightNearSqr = near * near; LightMidSqr = mid * mid; LightFarSqr = far * far;
        LightMidInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerMidRate.Value);
        LightFarInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerFarRate.Value);
        LightDistantInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerDistantRate.Value);
        LightDistanceCheckInterval = UpdateRateLimiter.IntervalFromRate(c.LightFlickerDistanceCheckRate.Value);
        LightLodDecisionInterval = UpdateRateLimiter.IntervalFromRate(c.LightLodDistanceCheckRate.Value);
        // Any configured value outside 32 to 4096 is clamped, so the per-frame budget is never
        // below 32.
        LightLodChecksPerFrame = Mathf.Clamp(c.LightLodChecksPerFrame.Value, 32, 4096);
        SmokeRendererInterval = UpdateRateLimiter.IntervalFromRate(c.SmokeRendererRate.Value);
        WindmillAudioInterval = UpdateRateLimiter.IntervalFromRate(c.WindmillAudioRate.Value);
        VagonAudioInterval = UpdateRateLimiter.IntervalFromRate(c.VagonAudioRate.Value);
    }
}
