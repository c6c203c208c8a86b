/*
 * Replaces Utils.ChebyshevDistance(Vector3, Vector3) with a prefix that returns the largest
 * absolute per-axis difference without allocating. The patch is installed only after the target is
 * found, returns float and has a float-array allocation in its IL. Install keeps the gate returned
 * by the installer, and the prefix hands control back to the original whenever that gate is
 * missing or disabled.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using RalsaLia.Core;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches
{
    internal static class ChebyshevNoAllocPatches
    {
        private static PatchRuntimeGate gate;

        internal static void Install(PatchInstaller installer)
        {
            var method = AccessTools.Method(typeof(Utils), nameof(Utils.ChebyshevDistance),
                new[] { typeof(Vector3), typeof(Vector3) });
            // If any check fails, a message is logged and nothing is patched, so the vanilla
            // method runs unchanged.
            if (method == null || method.ReturnType != typeof(float) || !AllocatesArray(method))
            {
                Launch.LogInfo("Chebyshev no-alloc skipped: matching allocating vanilla method not found.");
                return;
            }
            gate = installer.Install("Utils.ChebyshevDistance no-allocation", method,
                AccessTools.Method(typeof(ChebyshevNoAllocPatches), nameof(Prefix)),
                null, Launch.Settings.ChebyshevNoAlloc, true);
        }

        private static bool AllocatesArray(MethodInfo method)
        {
            // Requiring the original float-array allocation verifies the
            // expected vanilla implementation before replacement.
            try
            {
                // GetOriginalInstructions can throw while reading IL. The catch below logs the
                // exception type and treats it as no match, so the patch is skipped.
                foreach (var instruction in PatchProcessor.GetOriginalInstructions(method))
                    if (instruction.opcode == OpCodes.Newarr && instruction.operand is Type t &&
                        t == typeof(float)) return true;
            }
            catch (Exception ex)
            {
                Launch.LogWarning("Chebyshev IL probe failed; vanilla retained: " + ex.GetType().Name);
            }
            return false;
        }

        private static bool Prefix(Vector3 a, Vector3 b, ref float __result)
        {
            // Returning true lets Harmony run the original method, which computes the result
            // itself.
            if (gate == null || !gate.Enabled) return true;
            // Largest absolute component difference.
            var x = Mathf.Abs(a.x - b.x);
            var y = Mathf.Abs(a.y - b.y);
            var z = Mathf.Abs(a.z - b.z);
            // The running maximum is kept in x. For example, a=(0,0,0) and b=(3,-5,1) give x=3,
            // y=5, z=1; x becomes 5, and z does not replace it.
            if (y > x) x = y;
            if (z > x) x = z;
            __result = x;
            // Returning false skips the original, so the caller receives the __result set above.
            return false;
        }
    }
}
