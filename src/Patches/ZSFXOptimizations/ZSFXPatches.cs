/*
 * Skips ZSFX.CustomUpdate for sound effects with nothing to do this frame: the audio source is
 * neither looping nor playing, no play-on-awake delay is pending and no fade timer is active. Any
 * of those, a missing audio source or a disabled gate lets the original run. Each skipped call is
 * counted as a dormant frame.
 */
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;
using RalsaLia.Services;

namespace RalsaLia.Patches.ZSFXOptimizations
{
    internal static class ZSFXPatches
    {
        private static PatchRuntimeGate updateGate;

        internal static void Install(PatchInstaller installer)
        {
            updateGate = installer.Install(
                "ZSFX.CustomUpdate idle fast gate",
                AccessTools.Method(typeof(ZSFX), nameof(ZSFX.CustomUpdate), new[] { typeof(float), typeof(float) }),
                prefix: AccessTools.Method(typeof(ZSFXPatches), nameof(UpdatePrefix)),
                enabled: Launch.Settings.ZsfxDormancy,
                required: false);
        }

        private static bool UpdatePrefix(ZSFX __instance)
        {
            if (updateGate == null || !updateGate.Enabled || __instance == null || __instance.m_audioSource == null)
                return true;
            if (__instance.m_audioSource.loop || __instance.m_audioSource.isPlaying)
                return true;

            // Play-on-awake delays and fades still run through vanilla code.
            bool delayWork = __instance.m_playOnAwake && __instance.m_delay >= 0f;
            // A fade timer at 0 or above counts as active, so only negative fade timers let the
            // call be skipped.
            bool fadeWork = __instance.m_fadeOutTimer >= 0f ||
                            __instance.m_fadeInTimer >= 0f;
            if (delayWork || fadeWork)
                return true;

            RuntimeStats.Inc(ref RuntimeStats.ZsfxDormantFrames);
            return false;
        }

        internal static void Tick(float now) { }
        internal static void RefreshDormancy() { }
        internal static void Shutdown() { }
    }
}
