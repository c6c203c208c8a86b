/*
 * Skips Smelter.UpdateState when nothing that feeds the smelter's visual state has changed since
 * its last real run. It still re-runs at a staggered safety deadline from
 * RuntimeTuning.VisualSafety. A cheap first check compares the ZDO data revision and several
 * instance fields with cached copies. If any of them differ, the prefix reads fuel and queue count
 * from the ZDO, derives a Signature of the visual flags, and still skips when that Signature is
 * unchanged. Each smelter's State holds both the cached inputs and the last Signature.
 */
using HarmonyLib;
using System;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.SmelterOptimizations
{
    internal static class SmelterPatches
    {
        private sealed class State
        {
            internal int Epoch;
            internal bool HasValue;
            /// <summary>
            /// uint.MaxValue marks that no revision has been recorded, so it cannot match a live
            /// revision before the first real run.
            /// </summary>
            internal uint Revision = uint.MaxValue;
            internal bool HaveRoof;
            internal bool BlockedSmoke;
            internal bool AnimationWindow;
            internal float MaxFuel;
            internal float MaxOre;
            internal bool RequiresRoof;
            internal Signature Value;
            internal float NextSafetyRefresh;
        }

        /// <summary>
        /// The flags compared to decide whether a real UpdateState run would show anything
        /// different. Fuel and ore amounts are reduced to present or absent.
        /// </summary>
        private struct Signature
        {
            internal bool Active;
            internal bool HasFuel;
            internal bool HasOre;
            internal bool AnimationActive;

            internal bool SameAs(Signature other)
            {
                return Active == other.Active
                    && HasFuel == other.HasFuel
                    && HasOre == other.HasOre
                    && AnimationActive == other.AnimationActive;
            }
        }

        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "Smelter.UpdateState visual signature gate",
                AccessTools.Method(typeof(Smelter), "UpdateState", Type.EmptyTypes),
                AccessTools.Method(typeof(SmelterPatches), nameof(Prefix)),
                null,
                Launch.Settings.SmelterVisualState,
                true,
                false,
                null);
        }

        private static bool Prefix(Smelter __instance)
        {
            if (gate == null || !gate.Enabled || __instance == null)
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null)
                return true;

            State state = WeakStateStore<Smelter, State>.Get(__instance);
            // An epoch change clears HasValue and the deadline, so both skip paths are closed
            // until a real run refills the cache.
            if (state.Epoch != gate.Epoch)
            {
                state.Epoch = gate.Epoch;
                state.HasValue = false;
                state.Revision = uint.MaxValue;
                state.NextSafetyRefresh = 0f;
            }

            float unscaledTime = UnityEngine.Time.unscaledTime;
            // Uses the scaled Time.time, while deadlines use unscaledTime. For example, with a 1.5
            // s duration and ore added at 10.0, the window stays open until just before 11.5.
            bool animationWindow = __instance.m_addOreAnimationDuration > 0f && UnityEngine.Time.time - __instance.m_addedOreTime < __instance.m_addOreAnimationDuration;
            uint revision = zdo.DataRevision;
            // Fast path: there are no ZDO value reads when the revision, the cached instance
            // fields and the animation window all match and the deadline has not passed.
            if (state.HasValue
                && revision == state.Revision
                && state.HaveRoof == __instance.m_haveRoof
                && state.BlockedSmoke == __instance.m_blockedSmoke
                && state.AnimationWindow == animationWindow
                && state.MaxFuel == __instance.m_maxFuel
                && state.MaxOre == __instance.m_maxOre
                && state.RequiresRoof == __instance.m_requiresRoof
                && unscaledTime < state.NextSafetyRefresh)
            {
                RuntimeStats.Inc(ref RuntimeStats.SmelterStateSkips);
                return false;
            }

            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            bool hasFuel = fuel > 0f;
            bool hasOre = queued > 0;
            // A zero m_maxFuel or m_maxOre means that resource is not needed. For example,
            // m_maxFuel 0 and m_maxOre 10 with 3 queued, no roof required and no blocked smoke
            // gives active true without any fuel.
            bool active = (__instance.m_maxFuel == 0f || hasFuel)
                && (__instance.m_maxOre == 0f || hasOre)
                && (!__instance.m_requiresRoof || __instance.m_haveRoof)
                && !__instance.m_blockedSmoke;
            Signature next = new Signature
            {
                Active = active,
                HasFuel = hasFuel,
                HasOre = hasOre,
                AnimationActive = active || animationWindow
            };

            // The inputs changed but the visual result did not. The new inputs are cached so the
            // fast path can match next frame, and the deadline is left unchanged so the safety run
            // still comes on time.
            if (state.HasValue && state.Value.SameAs(next) && unscaledTime < state.NextSafetyRefresh)
            {
                state.Revision = revision;
                state.HaveRoof = __instance.m_haveRoof;
                state.BlockedSmoke = __instance.m_blockedSmoke;
                state.AnimationWindow = animationWindow;
                state.MaxFuel = __instance.m_maxFuel;
                state.MaxOre = __instance.m_maxOre;
                state.RequiresRoof = __instance.m_requiresRoof;
                RuntimeStats.Inc(ref RuntimeStats.SmelterStateSkips);
                return false;
            }

            // A real run stores the new Signature and inputs and re-arms the per-instance
            // deadline.
            state.Value = next;
            state.HasValue = true;
            state.Revision = revision;
            state.HaveRoof = __instance.m_haveRoof;
            state.BlockedSmoke = __instance.m_blockedSmoke;
            state.AnimationWindow = animationWindow;
            state.MaxFuel = __instance.m_maxFuel;
            state.MaxOre = __instance.m_maxOre;
            state.RequiresRoof = __instance.m_requiresRoof;
            state.NextSafetyRefresh = UpdateRateLimiter.StaggeredSafetyDeadline(
                unscaledTime,
                RuntimeTuning.VisualSafety,
                __instance.GetInstanceID());
            return true;
        }
    }
}
