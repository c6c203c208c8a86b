/*
 * Cancels Heightmap.RebuildRenderMesh through a gated prefix, but only when the process runs in
 * batch mode and ZNet reports a dedicated server.
 */
using RalsaLia.Core;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches
{
    internal static class DedicatedRenderMeshPatches
    {
        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            var method = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
            gate = installer.Install("Dedicated Heightmap render mesh skip", method,
                AccessTools.Method(typeof(DedicatedRenderMeshPatches), nameof(Prefix)),
                null, Launch.Settings.DedicatedSkipRenderMesh, true);
        }

        private static bool Prefix()
        {
            // If any condition fails, the original runs. The ZNet.instance null test comes before
            // IsDedicated so that call is never made on a missing instance.
            if (gate == null || !gate.Enabled || !Application.isBatchMode ||
                ZNet.instance == null || !ZNet.instance.IsDedicated()) return true;
            return false; // skip render mesh rebuilds on dedicated servers
        }
    }
}
