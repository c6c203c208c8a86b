/*
 * Keeps all its figures in static fields shared by every caller, so it measures one stream of
 * frames at a time, and it reads the allocation count of the calling thread, so the calls belong
 * on the main thread. Reset takes the GC baselines and sets the minimum to float.MaxValue so the
 * first sample replaces it. Tick then closes strides, and Peek or Drain turn the totals into one
 * invariant-culture line.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RalsaLia.Core
{
    /// <summary>
    /// Samples delivered frame intervals and main-thread GC figures. Tick runs once a frame and
    /// closes a sample every N frames: the mean frame interval over those frames, the longest
    /// single frame, gen-0 collections and the bytes this thread allocated. Peek reports the
    /// samples so far; Drain reports them and starts over.
    /// </summary>
    internal static class PerformanceSampler
    {
        private static int framesInStride;
        /// <summary>
        /// -1 means no stride has started yet; Time.unscaledTime is never negative, so it cannot be
        /// mistaken for a real start time.
        /// </summary>
        private static float strideStart = -1f;
        private static float strideWorstFrame;
        private static int samples;
        private static int sampledFrames;
        private static double sampledSeconds;
        private static float minStrideMs;
        private static float maxStrideMs;
        private static float worstFrameMs;
        private static int gen0AtReset;
        private static long allocatedAtReset;

        internal static void Reset()
        {
            framesInStride = 0;
            strideStart = -1f;
            strideWorstFrame = 0f;
            samples = 0;
            sampledFrames = 0;
            sampledSeconds = 0;
            minStrideMs = float.MaxValue;
            maxStrideMs = 0f;
            worstFrameMs = 0f;
            gen0AtReset = GC.CollectionCount(0);
            allocatedAtReset = GC.GetAllocatedBytesForCurrentThread();
        }

        internal static void Tick(int everyNFrames)
        {
            float now = Time.unscaledTime;
            // The first tick after a reset only marks the start of the first stride.
            if (strideStart < 0f)
            {
                strideStart = now;
                return;
            }
            framesInStride++;
            strideWorstFrame = Mathf.Max(strideWorstFrame, Time.deltaTime);
            // An everyNFrames of zero or less still closes a stride, one frame long, on every
            // tick.
            if (framesInStride < Mathf.Max(1, everyNFrames)) return;

            // Mean interval of the stride: 60 frames over 1.0 s of unscaled time give 1000 / 60 ≈
            // 16.67 ms.
            float strideMs = (now - strideStart) * 1000f / framesInStride;
            samples++;
            sampledFrames += framesInStride;
            sampledSeconds += now - strideStart;
            minStrideMs = Mathf.Min(minStrideMs, strideMs);
            maxStrideMs = Mathf.Max(maxStrideMs, strideMs);
            worstFrameMs = Mathf.Max(worstFrameMs, strideWorstFrame * 1000f);
            framesInStride = 0;
            strideWorstFrame = 0f;
            // The next stride starts at this tick's time, so no time is lost between strides.
            strideStart = now;
        }

        internal static string Peek()
        {
            long allocated = GC.GetAllocatedBytesForCurrentThread() - allocatedAtReset;
            int gen0 = GC.CollectionCount(0) - gen0AtReset;
            if (samples == 0)
                return "samples=0 (no completed sampling stride), gen0Collections=" + gen0 + ", mainThreadAllocatedKB=" + (allocated / 1024);
            // Weighted by frames: total sampled time over total sampled frames, not the mean of
            // the stride means.
            double avgMs = sampledSeconds * 1000.0 / sampledFrames;
            return "samples=" + samples
                + ", frames=" + sampledFrames
                + ", avgFrameMs=" + avgMs.ToString("0.00", CultureInfo.InvariantCulture)
                + ", approxFps=" + (avgMs > 0 ? (1000.0 / avgMs).ToString("0.0", CultureInfo.InvariantCulture) : "n/a")
                + ", minStrideMs=" + minStrideMs.ToString("0.00", CultureInfo.InvariantCulture)
                + ", maxStrideMs=" + maxStrideMs.ToString("0.00", CultureInfo.InvariantCulture)
                + ", worstFrameMs=" + worstFrameMs.ToString("0.00", CultureInfo.InvariantCulture)
                + ", gen0Collections=" + gen0
                + ", mainThreadAllocatedKB=" + (allocated / 1024);
        }

        internal static string Drain()
        {
            // The report is taken before Reset, so it covers the period that is now ending.
            string report = Peek();
            Reset();
            return report;
        }
    }
}
