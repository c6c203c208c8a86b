using UnityEngine;

namespace RalsaLia.Services
{
    internal static class UpdateRateLimiter
    {
        /// <summary>
        /// The 0.01 floor avoids dividing by zero or a negative rate and caps the interval at 100
        /// s. For example, 4 per second gives 0.25 s.
        /// </summary>
        internal static float IntervalFromRate(float updatesPerSecond)
        {
            return 1f / Mathf.Max(0.01f, updatesPerSecond);
        }

        internal static bool IsDue(ref float nextTime, float interval, float now, int phaseSeed)
        {
            if (interval <= 0f) { nextTime = now; return true; }
            // A nextTime of zero or less means unscheduled. The first call fires at once, then
            // waits a seed-dependent fraction of the interval so objects are spread out.
            if (nextTime <= 0f) { nextTime = now + interval * Phase01(phaseSeed); return true; }
            if (now < nextTime) return false;
            // Measured from now, not from the missed deadline, so a late tick never causes
            // catch-up bursts.
            nextTime = now + interval;
            return true;
        }

        internal static float StaggeredSafetyDeadline(float now, float maximumInterval, int phaseSeed)
        {
            if (maximumInterval <= 0f) return now;
            // 75-100% of the configured confirmation interval. This preserves
            // the same maximum while spreading independent thousand-object
            // groups instead of forcing a world-wide confirmation spike.
            var deferredFraction = 0.75f + 0.25f * Phase01(phaseSeed);
            return now + maximumInterval * deferredFraction;
        }

        internal static bool IsDiscontinuous(ref float lastSeenTime, float now, float maximumGap)
        {
            // Zero means never seen. Time going backwards or a gap over maximumGap counts as a
            // break, and now is always recorded.
            var discontinuous = lastSeenTime > 0f && (now < lastSeenTime || now - lastSeenTime > maximumGap);
            lastSeenTime = now;
            return discontinuous;
        }

        internal static float Phase01Public(int seed) => Phase01(seed);

        private static float Phase01(int seed)
        {
            // Stable integer mixing avoids allocation and is deterministic per
            // object/group while dispersing schedules over the full interval.
            uint state = unchecked((uint)seed);
            state ^= state >> 16;
            state *= 0x7FEB352Du;
            state ^= state >> 15;
            state *= 0x846CA68Bu;
            state ^= state >> 16;
            // The low 24 bits divided by 16777215 give a value from 0 to 1 inclusive.
            return (state & 0x00FFFFFFu) / 16777215f;
        }
    }
}
