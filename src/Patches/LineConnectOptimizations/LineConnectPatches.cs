/*
 * Skips LineConnect.LateUpdate for lines that the last real run left hidden because they had no
 * connection. Skipping lasts until the object's ZDO data revision changes or a per-instance safety
 * deadline passes. The postfix records the result of each real run into a per-instance State, and
 * the prefix reads it on later frames. The prefix therefore only skips after the postfix has seen
 * at least one real run in the current gate epoch.
 */
using HarmonyLib;
using System;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.LineConnectOptimizations
{
    internal static class LineConnectPatches
    {
        private sealed class State
        {
            internal int Epoch;
            internal bool HiddenNoConnection;
            internal float NextSafety;
            /// <summary>
            /// uint.MaxValue marks that no revision has been recorded yet, so it cannot match a
            /// live revision before the first real run.
            /// </summary>
            internal uint Revision = uint.MaxValue;
        }

        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            gate = installer.Install(
                "LineConnect.LateUpdate stable no-connection gate",
                AccessTools.Method(typeof(LineConnect), "LateUpdate", Type.EmptyTypes),
                AccessTools.Method(typeof(LineConnectPatches), nameof(Prefix)),
                AccessTools.Method(typeof(LineConnectPatches), nameof(Postfix)),
                Launch.Settings.LineConnectStableNoConnection,
                true,
                false,
                null);
        }

        private static bool Prefix(LineConnect __instance)
        {
            if (gate == null || !gate.Enabled || __instance == null)
                return true;

            // Without a valid network view there is no revision to compare, so the line is skipped
            // only while its renderer is already disabled.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                if (__instance.m_lineRenderer != null
                    && !__instance.m_lineRenderer.enabled)
                {
                    RuntimeStats.Inc(ref RuntimeStats.LineConnectSkips);
                    return false;
                }
                return true;
            }

            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null)
                return true;

            State state = WeakStateStore<LineConnect, State>.Get(__instance);
            // A changed gate Epoch discards everything cached in an earlier epoch, which forces a
            // real run before the next skip.
            if (state.Epoch != gate.Epoch)
            {
                state.Epoch = gate.Epoch;
                state.HiddenNoConnection = false;
                state.Revision = uint.MaxValue;
                state.NextSafety = 0f;
            }

            float unscaledTime = UnityEngine.Time.unscaledTime;
            // All three conditions must hold: a recorded hidden result, an unchanged ZDO revision,
            // and a deadline not yet reached. Any change in the object's data runs the original at
            // once.
            if (state.HiddenNoConnection
                && state.Revision == zdo.DataRevision
                && unscaledTime < state.NextSafety)
            {
                RuntimeStats.Inc(ref RuntimeStats.LineConnectSkips);
                return false;
            }

            return true;
        }

        private static void Postfix(LineConnect __instance, bool __runOriginal)
        {
            // Harmony runs a postfix after a skipped original too; only a real run is recorded,
            // else every skip would push the recheck deadline further out.
            if (!__runOriginal || gate == null || !gate.Enabled || __instance == null
                || __instance.m_nview == null
                || !__instance.m_nview.IsValid())
                return;

            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null)
                return;

            State state = WeakStateStore<LineConnect, State>.Get(__instance);
            // Hidden is recorded only when the line hides on no connection and its renderer ended
            // the run disabled. A visible line is never skipped.
            state.HiddenNoConnection = __instance.m_hideIfNoConnection
                && __instance.m_lineRenderer != null
                && !__instance.m_lineRenderer.enabled;
            state.Revision = zdo.DataRevision;
            // The recheck delay is 0.75 s plus a quarter of the phase for this instance ID. For
            // example, a phase of 0.4 gives a deadline 0.85 s after this run, so different lines
            // recheck at different times.
            state.NextSafety = UnityEngine.Time.unscaledTime
                + (0.75f + 0.25f * UpdateRateLimiter.Phase01Public(__instance.GetInstanceID()));
        }
    }
}
