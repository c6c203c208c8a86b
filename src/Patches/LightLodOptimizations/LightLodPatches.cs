/*
 * Moves LightLod enable and disable handling onto LightLodScheduler. While CanManage holds, the
 * OnEnable and OnDisable prefixes register or unregister the light and skip the original method.
 * The OnDestroy prefix unregisters the light and then lets the original run. Install must run
 * first: the three gates stay null until then, and every prefix falls back to the original while
 * they are null. RefreshScheduler passes the current CanManage answer to the scheduler, so its
 * on/off state follows the gates and the conflict setting.
 */
using HarmonyLib;
using System;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.LightLodOptimizations
{
    internal static class LightLodPatches
    {
        /// <summary>
        /// Together with disableGate, this gate decides CanManage; destroyGate only controls
        /// cleanup.
        /// </summary>
        private static PatchRuntimeGate enableGate;
        private static PatchRuntimeGate disableGate;
        private static PatchRuntimeGate destroyGate;

        internal static void Install(PatchInstaller installer)
        {
            enableGate = installer.Install(
                "LightLod.OnEnable central scheduler hook",
                AccessTools.Method(typeof(LightLod), "OnEnable", Type.EmptyTypes),
                AccessTools.Method(typeof(LightLodPatches), nameof(OnEnablePrefix)),
                null,
                Launch.Settings.LightLodCentralScheduler,
                true,
                true,
                null);

            disableGate = installer.Install(
                "LightLod.OnDisable central scheduler hook",
                AccessTools.Method(typeof(LightLod), "OnDisable", Type.EmptyTypes),
                AccessTools.Method(typeof(LightLodPatches), nameof(OnDisablePrefix)),
                null,
                Launch.Settings.LightLodCentralScheduler,
                true,
                true,
                null);

            destroyGate = installer.Install(
                "LightLod.OnDestroy scheduler cleanup hook",
                AccessTools.Method(typeof(LightLod), "OnDestroy", Type.EmptyTypes),
                AccessTools.Method(typeof(LightLodPatches), nameof(OnDestroyPrefix)),
                null,
                Launch.Settings.LightLodCentralScheduler,
                true,
                true,
                null);
        }

        /// <summary>
        /// True only when both the enable and disable hooks are installed and enabled. If
        /// DisableOnForeignHarmonyPatches is on, the conflict service must also report no foreign
        /// owner for LightLod.UpdateLoop.
        /// </summary>
        internal static bool CanManage
        {
            get
            {
                if (enableGate == null || disableGate == null || !enableGate.Enabled || !disableGate.Enabled)
                    return false;

                if (Launch.Settings != null && Launch.Settings.DisableOnForeignHarmonyPatches.Value)
                {
                    if (Core.HarmonyConflictService.TryGetFirstForeignOwner(
                            AccessTools.Method(typeof(LightLod), "UpdateLoop", Type.EmptyTypes), out _))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returning false skips the original OnEnable, so a managed light is driven by the
        /// scheduler and counted as a replacement. An unmanaged case runs the original unchanged.
        /// </summary>
        private static bool OnEnablePrefix(LightLod __instance)
        {
            if (!CanManage || __instance == null)
                return true;

            LightLodScheduler.Register(__instance);
            Core.RuntimeStats.Inc(ref Core.RuntimeStats.LightLodCoroutineReplacements);
            return false;
        }

        private static bool OnDisablePrefix(LightLod __instance)
        {
            if (!CanManage || __instance == null)
                return true;

            LightLodScheduler.Unregister(__instance);
            return false;
        }

        /// <summary>
        /// CanManage is not checked here, so a light registered earlier is still removed after
        /// management has been switched off. The original OnDestroy always runs.
        /// </summary>
        private static bool OnDestroyPrefix(LightLod __instance)
        {
            if (__instance != null
                && destroyGate != null && destroyGate.Enabled)
                LightLodScheduler.Unregister(__instance);
            return true;
        }

        internal static void RefreshScheduler()
        {
            LightLodScheduler.SetEnabled(CanManage);
        }
    }
}
