using System.Globalization;
using System.Reflection;
using System.Text;

namespace RalsaLia.Core
{
    /// <summary>
    /// Counts optimisation hits on the main thread. The patches pass a counter by ref to Inc or
    /// Add, which count only while Enabled. Summaries list every counter: the delta summary since
    /// the last baseline, with a per-second rate, and the cumulative one since startup.
    /// </summary>
    internal static class RuntimeStats
    {
        internal static bool Enabled;

        internal static long ArmorStandVisualSkips;
        internal static long ArmorStandClothSkips;
        internal static long ItemStandVisualSkips;
        internal static long PrivateAreaVisualSkips;
        internal static long PortalVisualSkips;
        internal static long VisEquipmentWholeUpdateSkips;
        internal static long VisEquipmentEquipmentSkips;
        internal static long VisEquipmentColorSkips;
        internal static long SmelterStateSkips;
        internal static long FireplaceStateSkips;
        internal static long CookingStationVisualSkips;
        internal static long CraftingStationDormantFrames;
        internal static long LightFlickerSkips;
        internal static long LightLodCoroutineReplacements;
        internal static long LightLodDecisionChecks;
        internal static long SmokeRendererSkips;
        internal static long SmokeParticleSlotsAvoided;
        internal static long SmokeChunkBufferGrows;
        internal static long SmokeMoveAllocationsAvoided;
        internal static long WindmillAudioSkips;
        internal static long VagonAudioSkips;
        internal static long VagonTetherSkips;
        internal static long EffectFadeDormantFrames;
        internal static long MaterialFaderDormantFrames;
        internal static long ZsfxDormantFrames;
        internal static long LineConnectSkips;
        internal static long PieceQueryReplacements;
        internal static long CraftingQueryReplacements;
        internal static long StationExtensionQueryReplacements;
        internal static long GroundLootQueriesReused;
        internal static long SkyAlphaReused;

        /// <summary>Every long counter above, in declaration order.</summary>
        private static readonly FieldInfo[] Counters = System.Array.FindAll(
            typeof(RuntimeStats).GetFields(BindingFlags.Static | BindingFlags.NonPublic),
            f => f.FieldType == typeof(long));
        private static readonly long[] Baseline = new long[Counters.Length];

        internal static void Inc(ref long counter)
        {
            if (Enabled) counter++;
        }

        internal static void Add(ref long counter, int amount)
        {
            if (Enabled) counter += amount;
        }

        internal static void ResetBaseline()
        {
            for (int i = 0; i < Counters.Length; i++) Baseline[i] = (long)Counters[i].GetValue(null);
        }

        /// <summary>
        /// Counts since the last baseline over the given seconds; the baseline then moves to the
        /// current values, so consecutive summaries do not overlap.
        /// </summary>
        internal static string BuildDeltaSummary(float seconds)
        {
            var s = new StringBuilder("window=").Append(seconds.ToString("0.0", CultureInfo.InvariantCulture)).Append('s');
            for (int i = 0; i < Counters.Length; i++)
            {
                long now = (long)Counters[i].GetValue(null);
                long delta = now - Baseline[i];
                Baseline[i] = now;
                s.Append(", ").Append(Counters[i].Name).Append('=').Append(delta)
                    .Append(" (").Append((delta / (double)seconds).ToString("0.##", CultureInfo.InvariantCulture)).Append("/s)");
            }
            return s.ToString();
        }

        internal static string BuildCumulativeSummary()
        {
            var s = new StringBuilder("cumulative");
            for (int i = 0; i < Counters.Length; i++)
                s.Append(", ").Append(Counters[i].Name).Append('=').Append((long)Counters[i].GetValue(null));
            return s.ToString();
        }
    }
}
