/*
 * Rewrites the single Physics.OverlapSphere call inside ItemDrop.AutoStackItems to
 * CachedOverlapSphere. That method queries into a shared, growable buffer and returns a reused
 * array whose length equals the hit count. BeforeAutoStack and AfterAutoStack wrap each
 * AutoStackItems call with a nesting counter, so only the outermost call gets a reused array. The
 * postfix clears that array and releases it. Shutdown resets every piece of shared state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using RalsaLia.Core;

namespace RalsaLia.Patches;

internal static class GroundLootPatches
{
    private static PatchRuntimeGate gate;
    /// <summary>
    /// Returned for zero hits, so an empty result never allocates.
    /// </summary>
    private static readonly Collider[] Empty = new Collider[0];
    /// <summary>
    /// Starts at 64 slots and doubles on demand, up to MaxNonAllocCount.
    /// </summary>
    private static Collider[] queryBuffer = new Collider[64];
    /// <summary>
    /// Keyed by exact hit count, so each returned array is fully filled. It holds at most
    /// MaxCachedSizes distinct sizes.
    /// </summary>
    private static readonly Dictionary<int, Collider[]> resultArrays = new Dictionary<int, Collider[]>();
    /// <summary>
    /// Non-null while a reused array is out with the current outermost call. Any further query
    /// before AfterAutoStack falls back to an allocating query.
    /// </summary>
    private static Collider[] activeResult;
    private static int nestingDepth;

    private const int MaxNonAllocCount = 1024;
    private const int MaxCachedSizes = 32;

    internal static void Install(PatchInstaller installer)
    {
        MethodInfo target = AccessTools.Method(typeof(ItemDrop), "AutoStackItems", Type.EmptyTypes);
        gate = installer.Install("ItemDrop.AutoStackItems NonAlloc physics query", target,
            AccessTools.Method(typeof(GroundLootPatches), "BeforeAutoStack"),
            AccessTools.Method(typeof(GroundLootPatches), "AfterAutoStack"),
            Launch.Settings.GroundLootNonAlloc, true, false,
            AccessTools.Method(typeof(GroundLootPatches), "ReplaceQuery"));
    }

    private static IEnumerable<CodeInstruction> ReplaceQuery(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(source);
        MethodInfo original = AccessTools.Method(typeof(Physics), "OverlapSphere", new[] { typeof(Vector3), typeof(float), typeof(int) });
        MethodInfo replacement = AccessTools.Method(typeof(GroundLootPatches), "CachedOverlapSphere");
        if (original == null || replacement == null) throw new InvalidOperationException("Physics overload or replacement method unavailable");

        int matches = 0;
        for (int i = 0; i < code.Count; i++) if (code[i].Calls(original)) matches++;
        // Anything other than exactly one matching call throws instead of rewriting, so an
        // unexpected IL shape is never modified.
        if (matches != 1) throw new InvalidOperationException("AutoStackItems query IL is not the audited 3-argument OverlapSphere pattern (matches=" + matches + ")");

        for (int i = 0; i < code.Count; i++)
        {
            if (!code[i].Calls(original)) continue;
            // The replacement is static and takes the same (Vector3, float, int) arguments, so the
            // operands already on the stack are reused as they are.
            code[i].opcode = OpCodes.Call;
            code[i].operand = replacement;
        }
        return code;
    }

    private static void BeforeAutoStack()
    {
        nestingDepth++;
    }

    private static Collider[] CachedOverlapSphere(Vector3 position, float radius, int mask)
    {
        // Reuse happens only at nesting depth 1 with no array already handed out. Nested calls, or
        // calls without the prefix, get the vanilla allocating query.
        if (gate == null || !gate.Enabled || nestingDepth != 1 || activeResult != null)
            return Physics.OverlapSphere(position, radius, mask);

        try
        {
            int count;
            while (true)
            {
                count = Physics.OverlapSphereNonAlloc(position, radius, queryBuffer, mask);
                // A count equal to the buffer length may mean hits were cut off, so the buffer
                // grows and the query runs again. For example, 64 hits in 64 slots grows the
                // buffer to 128; a full 1024-slot buffer falls back.
                if (count < queryBuffer.Length) break;
                if (queryBuffer.Length >= MaxNonAllocCount)
                {
                    // Clearing removes collider references from the shared buffer before the
                    // fallback.
                    Array.Clear(queryBuffer, 0, count);
                    return Physics.OverlapSphere(position, radius, mask);
                }
                queryBuffer = new Collider[Math.Min(queryBuffer.Length * 2, MaxNonAllocCount)];
            }

            if (count == 0)
            {
                return Empty;
            }

            if (!resultArrays.TryGetValue(count, out Collider[] cached))
            {
                // A new hit count beyond the size limit is not cached, and that query allocates
                // instead.
                if (resultArrays.Count >= MaxCachedSizes)
                {
                    Array.Clear(queryBuffer, 0, count);
                    return Physics.OverlapSphere(position, radius, mask);
                }
                cached = new Collider[count];
                resultArrays.Add(count, cached);
            }
            Array.Copy(queryBuffer, cached, count);
            // The shared buffer is cleared after the copy so it keeps no colliders between calls.
            Array.Clear(queryBuffer, 0, count);
            activeResult = cached;
            RuntimeStats.Inc(ref RuntimeStats.GroundLootQueriesReused);
            return cached;
        }
        catch
        {
            // On failure, release any reused result and fall back to the allocating query.
            if (activeResult != null)
            {
                Array.Clear(activeResult, 0, activeResult.Length);
                activeResult = null;
            }
            return Physics.OverlapSphere(position, radius, mask);
        }
    }

    private static void AfterAutoStack()
    {
        // Guards against the counter going negative if the postfix runs without a matching prefix.
        if (nestingDepth <= 0) return;
        // Only the outermost call releases the array, because that is the only depth at which
        // CachedOverlapSphere hands one out.
        if (nestingDepth == 1 && activeResult != null)
        {
            Array.Clear(activeResult, 0, activeResult.Length);
            activeResult = null;
        }
        nestingDepth--;
    }

    /// <summary>
    /// The buffer shrinks back to 64 slots, and every cached size is dropped.
    /// </summary>
    internal static void Shutdown()
    {
        if (activeResult != null)
        {
            Array.Clear(activeResult, 0, activeResult.Length);
            activeResult = null;
        }
        nestingDepth = 0;
        resultArrays.Clear();
        queryBuffer = new Collider[64];
    }
}
