/*
 * Adds two gated prefixes to ArmorStand. One skips UpdateVisual while the networked data revision
 * is unchanged and a staggered safety deadline has not passed. The other replaces Update with a
 * rate-limited distance check that turns cloth simulation on or off. Each prefix keeps per-stand
 * state in a weak store and resets it when its gate's epoch changes, so state from before a
 * reinstall or uninstall is discarded. A null or disabled gate, or missing objects, lets the
 * original run, except that the cloth prefix skips Update when there is no local player or no
 * cloth.
 */
using System;
using RalsaLia.Compatibility;
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches.ArmorStandOptimizations
{
    internal static class ArmorStandPatches
    {
        private static PatchRuntimeGate visualGate;
        private static PatchRuntimeGate clothGate;

        internal static void Install(PatchInstaller installer)
        {
            visualGate = installer.Install(
                "ArmorStand.UpdateVisual revision gate",
                AccessTools.Method(typeof(ArmorStand), "UpdateVisual", Type.EmptyTypes),
                AccessTools.Method(typeof(ArmorStandPatches), nameof(UpdateVisualPrefix)),
                null,
                Launch.Settings.ArmorStandVisualRevision,
                true);

            // The final true makes Conservative Mode disable this gate, unlike the visual gate,
            // which keeps the default false.
            clothGate = installer.Install(
                "ArmorStand.Update publicized cloth replacement",
                AccessTools.Method(typeof(ArmorStand), "Update", Type.EmptyTypes),
                AccessTools.Method(typeof(ArmorStandPatches), nameof(UpdatePrefix)),
                null,
                Launch.Settings.ArmorStandCloth,
                true,
                true);
        }

        private static bool UpdateVisualPrefix(ArmorStand __instance)
        {
            if (visualGate == null || !visualGate.Enabled || __instance == null)
            {
                return true;
            }

            var view = __instance.m_nview;
            if (view == null || !view.IsValid())
            {
                return true;
            }

            var zdo = view.GetZDO();
            if (zdo == null)
            {
                return true;
            }

            var state = WeakStateStore<ArmorStand, VisualState>.Get(__instance);
            if (state.Epoch != visualGate.Epoch)
            {
                state.Epoch = visualGate.Epoch;
                // uint.MaxValue acts as an unseen revision, and a deadline of 0 has already
                // passed. Because both conditions are needed to skip, the first call after a reset
                // always runs the original.
                state.Revision = uint.MaxValue;
                state.NextSafetyRefresh = 0f;
            }

            var now = Time.unscaledTime;
            var revision = zdo.DataRevision;
            // Both conditions must hold to skip. An unchanged revision still lets UpdateVisual run
            // once the safety deadline passes.
            if (revision == state.Revision && now < state.NextSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.ArmorStandVisualSkips);
                return false;
            }

            state.Revision = revision;
            state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                now,
                RuntimeTuning.StaticVisualSafety,
                __instance.GetInstanceID());
            return true;
        }

        private static bool UpdatePrefix(ArmorStand __instance)
        {
            if (clothGate == null || !clothGate.Enabled || __instance == null)
            {
                return true;
            }

            // Returning false skips vanilla Update entirely, so no cloth work happens without a
            // local player or cloth.
            if (Player.m_localPlayer == null || __instance.m_cloths == null || __instance.m_cloths.Length == 0)
            {
                return false;
            }

            var state = WeakStateStore<ArmorStand, ClothState>.Get(__instance);
            if (state.Epoch != clothGate.Epoch)
            {
                state.Epoch = clothGate.Epoch;
                state.NextUpdate = 0f;
            }

            var now = Time.time;
            if (!UpdateRateLimiter.IsDue(
                    ref state.NextUpdate,
                    RuntimeTuning.ArmorClothInterval,
                    now,
                    __instance.GetInstanceID()))
            {
                RuntimeStats.Inc(ref RuntimeStats.ArmorStandClothSkips);
                return false;
            }

            // For example, an LOD distance of 20 and a lodBias of 1.5 give 30. A player farther
            // than 30 units away, a squared distance over 900, turns the cloth off.
            var distance = __instance.m_clothSimLodDistance * QualitySettings.lodBias;
            var delta = Player.m_localPlayer.transform.position - __instance.transform.position;
            var lodded = delta.sqrMagnitude > distance * distance;
            // Cloth components are touched only when the LOD state flips, not on every due update.
            if (__instance.m_clothLodded == lodded)
            {
                return false;
            }

            __instance.m_clothLodded = lodded;
            for (int i = 0; i < __instance.m_cloths.Length; i++)
            {
                var cloth = __instance.m_cloths[i];
                if (cloth != null)
                {
                    cloth.enabled = !lodded;
                }
            }

            // The original Update never runs while this gate is enabled.
            return false;
        }

        private sealed class VisualState
        {
            internal int Epoch;
            /// <summary>
            /// Starts at uint.MaxValue, the same never-seen value the epoch reset uses.
            /// </summary>
            internal uint Revision = uint.MaxValue;
            internal float NextSafetyRefresh;
        }

        private sealed class ClothState
        {
            internal int Epoch;
            internal float NextUpdate;
        }
    }
}
