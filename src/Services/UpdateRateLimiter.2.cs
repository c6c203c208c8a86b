/*
 * Provides rate-to-interval conversion and per-object timing checks. A seed-derived phase staggers
 * first deadlines, so objects registered together do not all fire on the same frame.
 */
using UnityEngine;

namespace RalsaLia.Services;

internal static class UpdateRateLimiter
{
    internal static float IntervalFromRate(float updatesPerSecond)
    {
        // Rates at or below 0.01 are floored, so a rate of 0 gives a 100-second interval rather
        // than dividing by zero.
        return 1f / Mathf.Max(0.01f, updatesPerSecond);
    }

    internal static bool IsDue(ref float nextTime, float interval, float now, int phaseSeed)
    {
        if (interval <= 0f)
        {
            nextTime = now;
            return true;
        }
        // A nextTime of zero or less means it has never run. That call fires at once and schedules
        // the next one after a seed-dependent fraction of the interval.
        if (nextTime <= 0f)
        {
            nextTime = now + interval * Phase01(phaseSeed);
            return true;
        }
        if (now < nextTime) return false;
        nextTime = now + interval;
        return true;
    }

    internal static float StaggeredSafetyDeadline(float now, float maximumInterval, int phaseSeed)
    {
        if (maximumInterval <= 0f) return now;
        // The factor lies between 0.75 and 1, so a deadline lands 75 to 100 percent of the maximum
        // interval ahead.
        float factor = 0.75f + 0.25f * Phase01(phaseSeed);
        return now + maximumInterval * factor;
    }

    internal static bool IsDiscontinuous(ref float lastSeenTime, float now, float maximumGap)
    {
        // A gap longer than maximumGap, or time moving backwards, counts as a break. The first
        // call never does, because lastSeenTime starts at zero or below.
        bool discontinuous = lastSeenTime > 0f && (now < lastSeenTime || now - lastSeenTime > maximumGap);
        lastSeenTime = now;
        return discontinuous;
    }

    internal static float Phase01Public(int seed)
    {
        return Phase01(seed);
    }

    /// <summary>
    /// Mixes the seed bits with shifts and multiplies, then maps the low 24 bits to the range 0
    /// through 1, so equal seeds always give equal phases.
    /// </summary>
    private static float Phase01(int seed)
    {
        uint x = unchecked((uint)seed);
        x ^= x >> 16;
        x *= 2146121005u;
        x ^= x >> 15;
        x *= 2221713035u;
        x ^= x >> 16;
        return (x & 16777215u) / 16777215f;
    }
}
