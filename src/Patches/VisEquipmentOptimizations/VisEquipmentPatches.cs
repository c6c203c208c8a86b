/*
 * Cuts repeated VisEquipment visual work with three independently gated prefixes. One skips the
 * whole UpdateVisuals for players. The other two gate UpdateEquipmentVisuals and UpdateColors for
 * every other instance, and for players when the whole-player gate is off. Each compares what it
 * depends on, the ZDO's DataRevision plus a snapshot of equipment or colour values, against what
 * it saw at the last allowed call. The original runs only on a change or after a per-instance
 * staggered safety deadline. All three share one State object per instance, with separate epoch,
 * revision, flag and deadline fields so they never overwrite each other's cache.
 */
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.VisEquipmentOptimizations
{
    internal static class VisEquipmentPatches
    {
        /// <summary>
        /// Per-instance cache shared by the three prefixes. The uint.MaxValue revisions and the
        /// int.MinValue model index are unlikely starting matches. The Has flags stay false until
        /// the first allowed call, which guarantees that call runs the original.
        /// </summary>
        private sealed class State
        {
            internal int WholeEpoch;
            internal uint WholeRevision = uint.MaxValue;
            internal bool HasWhole;
            internal float WholeSafetyRefresh;

            internal int EquipmentEpoch;
            internal EquipmentSignature Equipment;
            internal uint EquipmentRevision = uint.MaxValue;
            internal bool HasEquipment;
            internal float EquipmentSafetyRefresh;

            internal int ColorEpoch;
            internal Vector3 SkinColor;
            internal Vector3 HairColor;
            internal uint ColorRevision = uint.MaxValue;
            internal bool HasColors;
            internal float ColorSafetyRefresh;
            internal int BeardInstanceId;
            internal int HairInstanceId;
            internal int ModelIndex = int.MinValue;
        }

        /// <summary>
        /// Snapshot of the integer values read for each slot, plus the variants and qualities.
        /// Fields not read for an instance keep 0 from default.
        /// </summary>
        private struct EquipmentSignature
        {
            internal int Left, Right, Chest, Legs, Helmet, Shoulder, Utility, Trinket;
            internal int Beard, Hair, LeftBack, RightBack;
            internal int ShoulderVariant, LeftVariant, LeftBackVariant;
            internal int RightQuality, RightBackQuality, ShoulderQuality, LeftQuality, LeftBackQuality;
            /// <summary>
            /// Compares all 20 fields one by one; a single difference counts as a change.
            /// </summary>
            internal bool SameAs(EquipmentSignature o)
            {
                return Left == o.Left && Right == o.Right && Chest == o.Chest && Legs == o.Legs &&
                       Helmet == o.Helmet && Shoulder == o.Shoulder && Utility == o.Utility &&
                       Trinket == o.Trinket && Beard == o.Beard && Hair == o.Hair &&
                       LeftBack == o.LeftBack && RightBack == o.RightBack &&
                       ShoulderVariant == o.ShoulderVariant && LeftVariant == o.LeftVariant &&
                       LeftBackVariant == o.LeftBackVariant && RightQuality == o.RightQuality &&
                       RightBackQuality == o.RightBackQuality && ShoulderQuality == o.ShoulderQuality &&
                       LeftQuality == o.LeftQuality && LeftBackQuality == o.LeftBackQuality;
            }
        }

        private static PatchRuntimeGate wholeGate;
        private static PatchRuntimeGate equipmentGate;
        private static PatchRuntimeGate colorGate;

        internal static void Install(PatchInstaller installer)
        {
            wholeGate = installer.Install(
                "VisEquipment.UpdateVisuals whole-player revision gate",
                AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals), System.Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(VisEquipmentPatches), nameof(WholeVisualsPrefix)),
                enabled: Launch.Settings.VisEquipmentWholeUpdate);
            equipmentGate = installer.Install(
                "VisEquipment.UpdateEquipmentVisuals signature gate",
                AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals), System.Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(VisEquipmentPatches), nameof(EquipmentPrefix)),
                enabled: Launch.Settings.VisEquipmentEquipment,
                required: false);
            colorGate = installer.Install(
                "VisEquipment.UpdateColors signature gate",
                AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.UpdateColors), System.Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(VisEquipmentPatches), nameof(ColorPrefix)),
                enabled: Launch.Settings.VisEquipmentColors,
                required: false);
        }

        private static bool WholeVisualsPrefix(VisEquipment __instance)
        {
            // Only players with a network view and a ZDO are gated here. Anything else always runs
            // the full update.
            if (wholeGate == null || !wholeGate.Enabled || __instance == null ||
                !__instance.m_isPlayer || __instance.m_nview == null)
                return true;
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null) return true;

            var state = WeakStateStore<VisEquipment, State>.Get(__instance);
            // An epoch change drops only the whole-update fields, so the equipment and colour
            // caches in the same State are untouched.
            if (state.WholeEpoch != wholeGate.Epoch)
            {
                state.WholeEpoch = wholeGate.Epoch;
                state.HasWhole = false;
                state.WholeRevision = uint.MaxValue;
                state.WholeSafetyRefresh = 0f;
            }

            float now = Time.unscaledTime;
            uint revision = zdo.DataRevision;
            // Safety heartbeat is per-instance staggered - a mass burst
            // of remote changes spreads its refreshes over the interval instead
            // of all firing in one frame.
            if (state.HasWhole && state.WholeRevision == revision &&
                now < state.WholeSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentWholeUpdateSkips);
                return false;
            }
            // Reaching this point means the revision changed, nothing is cached yet or the
            // deadline passed. The revision is recorded before the original runs, so an unchanged
            // revision on later calls skips again until the new deadline.
            state.WholeRevision = revision;
            state.HasWhole = true;
            state.WholeSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                now, RuntimeTuning.VisualSafety,
                __instance.GetInstanceID() ^ 0x3A71);
            return true;
        }

        private static bool EquipmentPrefix(VisEquipment __instance)
        {
            if (equipmentGate == null || !equipmentGate.Enabled || __instance == null)
                return true;
            // Players are left to the whole-player gate while that gate is enabled, so two gates
            // never decide the same player's update.
            if (__instance.m_isPlayer && wholeGate != null && wholeGate.Enabled)
                return true;
            if (__instance.m_nview == null) return true;
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null) return true;

            var state = WeakStateStore<VisEquipment, State>.Get(__instance);
            if (state.EquipmentEpoch != equipmentGate.Epoch)
            {
                state.EquipmentEpoch = equipmentGate.Epoch;
                state.HasEquipment = false;
                state.EquipmentRevision = uint.MaxValue;
                state.EquipmentSafetyRefresh = 0f;
            }

            float now = Time.unscaledTime;
            uint revision = zdo.DataRevision;
            // First stage, for players only: an unchanged revision before the deadline skips the
            // call without reading any ZDO values.
            if (__instance.m_isPlayer && state.HasEquipment &&
                revision == state.EquipmentRevision && now < state.EquipmentSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentEquipmentSkips);
                return false;
            }

            // Variants and qualities come from the ZDO for players and from the instance's own
            // fields for other instances. For non-players, a change in those fields is therefore
            // caught even when the revision stays the same.
            int shoulderVariant = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_shoulderItemVariant, 0) : __instance.m_shoulderItemVariant;
            int leftVariant = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_leftItemVariant, 0) : __instance.m_leftItemVariant;
            int leftBackVariant = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_leftBackItemVariant, 0) : __instance.m_leftBackItemVariant;
            int rightQuality = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_rightItemQuality, 0) : __instance.m_rightItemQuality;
            int rightBackQuality = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_rightBackItemQuality, 0) : __instance.m_rightBackItemQuality;
            int shoulderQuality = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_shoulderItemQuality, 0) : __instance.m_shoulderItemQuality;
            int leftQuality = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_leftItemQuality, 0) : __instance.m_leftItemQuality;
            int leftBackQuality = __instance.m_isPlayer ?
                zdo.GetInt(ZDOVars.s_leftBackItemQuality, 0) : __instance.m_leftBackItemQuality;
            // Second stage: the same revision and the same eight variant and quality values skip
            // the call without reading the eight slot items. A non-player whose fields changed
            // falls through here even though its revision is unchanged.
            if (state.HasEquipment && revision == state.EquipmentRevision &&
                state.Equipment.ShoulderVariant == shoulderVariant &&
                state.Equipment.LeftVariant == leftVariant &&
                state.Equipment.LeftBackVariant == leftBackVariant &&
                state.Equipment.RightQuality == rightQuality &&
                state.Equipment.RightBackQuality == rightBackQuality &&
                state.Equipment.ShoulderQuality == shoulderQuality &&
                state.Equipment.LeftQuality == leftQuality &&
                state.Equipment.LeftBackQuality == leftBackQuality &&
                now < state.EquipmentSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentEquipmentSkips);
                return false;
            }
            EquipmentSignature signature = ReadEquipmentSignature(
                __instance, zdo, shoulderVariant, leftVariant, leftBackVariant,
                rightQuality, rightBackQuality, shoulderQuality, leftQuality, leftBackQuality);
            // Third stage compares the full signature. An unchanged signature still records the
            // new revision, so the next call can skip at an earlier stage, but the deadline is
            // left alone; the original runs again only once that deadline passes.
            bool changed = !state.HasEquipment || !state.Equipment.SameAs(signature);
            state.EquipmentRevision = revision;
            if (!changed && now < state.EquipmentSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentEquipmentSkips);
                return false;
            }
            // On a change or an expired deadline, the snapshot and a new deadline are stored
            // before the original runs.
            state.Equipment = signature;
            state.HasEquipment = true;
            state.EquipmentSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                now, RuntimeTuning.VisualSafety, __instance.GetInstanceID());
            return true;
        }

        private static EquipmentSignature ReadEquipmentSignature(
            VisEquipment instance, ZDO zdo, int shoulderVariant, int leftVariant, int leftBackVariant,
            int rightQuality, int rightBackQuality, int shoulderQuality, int leftQuality, int leftBackQuality)
        {
            // The eight slot items are always read from the ZDO, for non-players too.
            EquipmentSignature s = default;
            s.Left = zdo.GetInt(ZDOVars.s_leftItem, 0);
            s.Right = zdo.GetInt(ZDOVars.s_rightItem, 0);
            s.Chest = zdo.GetInt(ZDOVars.s_chestItem, 0);
            s.Legs = zdo.GetInt(ZDOVars.s_legItem, 0);
            s.Helmet = zdo.GetInt(ZDOVars.s_helmetItem, 0);
            s.Shoulder = zdo.GetInt(ZDOVars.s_shoulderItem, 0);
            s.Utility = zdo.GetInt(ZDOVars.s_utilityItem, 0);
            s.Trinket = zdo.GetInt(ZDOVars.s_trinketItem, 0);
            s.ShoulderVariant = shoulderVariant;
            s.LeftVariant = leftVariant;
            s.LeftBackVariant = leftBackVariant;
            s.RightQuality = rightQuality;
            s.RightBackQuality = rightBackQuality;
            s.ShoulderQuality = shoulderQuality;
            s.LeftQuality = leftQuality;
            s.LeftBackQuality = leftBackQuality;
            // Beard and hair are read only for players that are not armor stands, and the back
            // slots only for players. Every other instance keeps 0 in those fields, so they never
            // register a change for it.
            if (instance.m_isPlayer)
            {
                if (!instance.m_isArmorStand)
                {
                    s.Beard = zdo.GetInt(ZDOVars.s_beardItem, 0);
                    s.Hair = zdo.GetInt(ZDOVars.s_hairItem, 0);
                }
                s.LeftBack = zdo.GetInt(ZDOVars.s_leftBackItem, 0);
                s.RightBack = zdo.GetInt(ZDOVars.s_rightBackItem, 0);
            }
            return s;
        }

        private static bool ColorPrefix(VisEquipment __instance)
        {
            if (colorGate == null || !colorGate.Enabled || __instance == null)
                return true;
            if (__instance.m_isPlayer && wholeGate != null && wholeGate.Enabled)
                return true;
            if (__instance.m_nview == null) return true;
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null) return true;

            var state = WeakStateStore<VisEquipment, State>.Get(__instance);
            if (state.ColorEpoch != colorGate.Epoch)
            {
                state.ColorEpoch = colorGate.Epoch;
                state.HasColors = false;
                state.ColorRevision = uint.MaxValue;
                state.ColorSafetyRefresh = 0f;
                state.BeardInstanceId = 0;
                state.HairInstanceId = 0;
            }

            float now = Time.unscaledTime;
            uint revision = zdo.DataRevision;
            // The material context is built from the beard and hair instance IDs (0 when absent)
            // and the model index, which is read from the ZDO with the instance's field as
            // fallback. If any of these changed, colours are reapplied even when the revision and
            // colour values match.
            int beardInstance = __instance.m_beardItemInstance == null ? 0 : __instance.m_beardItemInstance.GetInstanceID();
            int hairInstance = __instance.m_hairItemInstance == null ? 0 : __instance.m_hairItemInstance.GetInstanceID();
            int modelIndex = zdo.GetInt(ZDOVars.s_modelIndex, __instance.m_modelIndex);
            bool sameMaterialContext = state.BeardInstanceId == beardInstance &&
                state.HairInstanceId == hairInstance &&
                state.ModelIndex == modelIndex;
            // First check: an unchanged revision and context before the deadline skip the call
            // without reading colours.
            if (state.HasColors && state.ColorRevision == revision &&
                sameMaterialContext && now < state.ColorSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentColorSkips);
                return false;
            }

            // Missing colours default to Vector3.one. Unity's Vector3 == treats nearly equal
            // vectors as equal, so tiny drift does not force a reapply.
            Vector3 skin = zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            Vector3 hair = zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one);
            if (state.HasColors && sameMaterialContext && state.SkinColor == skin &&
                state.HairColor == hair && now < state.ColorSafetyRefresh)
            {
                // Recording the revision on this skip lets the next call with the same revision
                // take the cheaper first check.
                state.ColorRevision = revision;
                RuntimeStats.Inc(ref RuntimeStats.VisEquipmentColorSkips);
                return false;
            }
            // All inputs are cached together before the original runs, so the next call compares
            // against the values seen at this allowed call.
            state.SkinColor = skin;
            state.HairColor = hair;
            state.ColorRevision = revision;
            state.BeardInstanceId = beardInstance;
            state.HairInstanceId = hairInstance;
            state.ModelIndex = modelIndex;
            state.HasColors = true;
            state.ColorSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                now, RuntimeTuning.VisualSafety, __instance.GetInstanceID() ^ 0x51C0);
            return true;
        }
    }
}
