/*
 * Connects TerrainMeshCacheService to Heightmap's render-mesh rebuild and to its OnEnable and
 * OnDestroy lifecycle, each behind its own gate. RebuildPrefix tries to restore a cached mesh and
 * skips the vanilla rebuild when that works. Harmony's __state carries the outcome to
 * RebuildPostfix, which captures the newly built mesh only when no restore happened. The enable
 * and destroy postfixes report when a heightmap becomes live or is destroyed.
 */
using RalsaLia.Core;
using RalsaLia.Services;
using HarmonyLib;

namespace RalsaLia.Patches
{
    internal static class TerrainMeshCachePatches
    {
        private static PatchRuntimeGate rebuild;
        private static PatchRuntimeGate enable;
        private static PatchRuntimeGate destroy;

        /// <summary>
        /// True while the rebuild, enable and destroy gates are all enabled, the same condition
        /// RebuildPrefix checks before a restore.
        /// </summary>
        internal static bool CanManage
        {
            get
            {
                return rebuild != null && rebuild.Enabled && enable != null && enable.Enabled &&
                       destroy != null && destroy.Enabled;
            }
        }

        internal static void Install(PatchInstaller installer)
        {
            // Checked before any patching. If it fails, every gate stays null and CanManage stays
            // false.
            if (!TerrainMeshCacheService.Supported)
            {
                Launch.LogWarning("Terrain render cache unavailable: Heightmap field layout differs; vanilla retained.");
                return;
            }
            var rebuildMethod = AccessTools.DeclaredMethod(typeof(Heightmap), "RebuildRenderMesh");
            var enableMethod = AccessTools.DeclaredMethod(typeof(Heightmap), "OnEnable");
            var destroyMethod = AccessTools.DeclaredMethod(typeof(Heightmap), "OnDestroy");
            // DeclaredMethod matches only members declared on Heightmap itself. All three must
            // resolve, or none is installed.
            if (rebuildMethod == null || enableMethod == null || destroyMethod == null)
            {
                Launch.LogWarning("Terrain cache unavailable: required lifecycle method missing; vanilla retained.");
                return;
            }
            // All three gates are installed from the same TerrainMeshCache setting.
            rebuild = installer.Install("Terrain render mesh cache", rebuildMethod,
                AccessTools.Method(typeof(TerrainMeshCachePatches), nameof(RebuildPrefix)),
                AccessTools.Method(typeof(TerrainMeshCachePatches), nameof(RebuildPostfix)),
                Launch.Settings.TerrainMeshCache, true);
            enable = installer.Install("Terrain cache loaded-zone tracking", enableMethod,
                null, AccessTools.Method(typeof(TerrainMeshCachePatches), nameof(EnablePostfix)),
                Launch.Settings.TerrainMeshCache, true);
            destroy = installer.Install("Terrain cache unload tracking", destroyMethod,
                null, AccessTools.Method(typeof(TerrainMeshCachePatches), nameof(DestroyPostfix)),
                Launch.Settings.TerrainMeshCache, true);
        }

        private static bool RebuildPrefix(Heightmap __instance, out bool __state)
        {
            __state = false;
            // A restore is attempted only when all three gates are enabled. Otherwise __state
            // stays false and the vanilla rebuild runs.
            if (rebuild == null || !rebuild.Enabled || enable == null || !enable.Enabled ||
                destroy == null || !destroy.Enabled) return true;
            __state = TerrainMeshCacheService.TryRestore(__instance);
            // A successful restore returns false, which cancels the vanilla rebuild.
            return !__state;
        }

        private static void RebuildPostfix(Heightmap __instance, bool __state)
        {
            // Capture runs only when the vanilla rebuild ran and the rebuild gate is on. It does
            // not check the enable or destroy gates.
            if (!__state && rebuild != null && rebuild.Enabled) TerrainMeshCacheService.Capture(__instance);
        }

        private static void EnablePostfix(Heightmap __instance)
        {
            if (enable != null && enable.Enabled) TerrainMeshCacheService.BecameLive(__instance);
        }

        private static void DestroyPostfix(Heightmap __instance)
        {
            if (destroy != null && destroy.Enabled) TerrainMeshCacheService.Destroyed(__instance);
        }
    }
}
