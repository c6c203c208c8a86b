/*
 * Reuses physics query arrays inside ItemDrop.AutoStackItems by rewriting its one
 * Physics.OverlapSphere(Vector3, float, int) call into CachedOverlapSphere. BeforeAutoStack raises
 * nestingDepth on entry, and AfterAutoStack lowers it on exit, so only the outermost pass is at
 * depth 1. At depth 1 the rewritten call fills the growable queryBuffer and copies the hits into a
 * per-length cached array, which it records as activeResult. AfterAutoStack empties that array
 * when the outermost pass ends. Shutdown resets all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using RalsaLia.Core;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Patches
{
    internal static class GroundLootPatches
    {
        /// <summary>
        /// Stays null until Install succeeds, and CachedOverlapSphere uses the allocating query
        /// while it is null or disabled.
        /// </summary>
        private static PatchRuntimeGate gate;
        /// <summary>
        /// Starts at 64 slots and doubles on demand up to MaxNonAllocCount, for example 64, 128,
        /// 256, 512, 1024. Shutdown shrinks it back to 64.
        /// </summary>
        private static Collider[] queryBuffer = new Collider[64];
        /// <summary>
        /// Keyed by hit count, with at most MaxCachedSizes keys. The arrays are handed out again on
        /// later passes, so a caller must not keep one past its pass.
        /// </summary>
        private static readonly Dictionary<int, Collider[]> resultArrays = new Dictionary<int, Collider[]>();
        private static readonly Collider[] Empty = new Collider[0];
        /// <summary>
        /// Non-null while an array from resultArrays is lent out in the current pass, so a second
        /// query in the same pass allocates rather than reuse shared storage.
        /// </summary>
        private static Collider[] activeResult;
        private static int nestingDepth;
        private const int MaxNonAllocCount = 1024;
        private const int MaxCachedSizes = 32;

        internal static void Install(PatchInstaller installer)
        {
            var method = AccessTools.Method(typeof(ItemDrop), "AutoStackItems", Type.EmptyTypes);
            gate = installer.Install("ItemDrop.AutoStackItems NonAlloc physics query", method,
                AccessTools.Method(typeof(GroundLootPatches), "BeforeAutoStack"),
                null, Launch.Settings.GroundLootNonAlloc, true, false,
                AccessTools.Method(typeof(GroundLootPatches), "ReplaceQuery"),
                AccessTools.Method(typeof(GroundLootPatches), "AfterAutoStack"));
        }

        // Replaces the single allocating Physics.OverlapSphere(Vector3, float, int)
        // call in AutoStackItems with a buffer-reusing equivalent.
        private static IEnumerable<CodeInstruction> ReplaceQuery(IEnumerable<CodeInstruction> source)
        {
            // Counts the matches first and rewrites only when there is exactly one, so an
            // unexpected IL shape throws before any instruction is changed.
            var instructions = new List<CodeInstruction>(source);
            var overlap = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere),
                new[] { typeof(Vector3), typeof(float), typeof(int) });
            var replacement = AccessTools.Method(typeof(GroundLootPatches), nameof(CachedOverlapSphere));
            if (overlap == null || replacement == null)
                throw new InvalidOperationException("Physics overload or replacement method unavailable");
            var matches = 0;
            for (var i = 0; i < instructions.Count; i++)
                if (instructions[i].Calls(overlap)) matches++;
            if (matches != 1)
                throw new InvalidOperationException("AutoStackItems query IL is not the audited 3-argument OverlapSphere pattern (matches=" + matches + ")");
            for (var i = 0; i < instructions.Count; i++)
            {
                if (!instructions[i].Calls(overlap)) continue;
                // The replacement is static and takes the same three stack arguments, so swapping
                // the operand under a plain call keeps the stack balanced.
                instructions[i].opcode = OpCodes.Call;
                instructions[i].operand = replacement;
            }
            return instructions;
        }

        private static void BeforeAutoStack() { nestingDepth++; }

        private static Collider[] CachedOverlapSphere(Vector3 position, float radius, int mask)
        {
            // A nested call (one already inside an AutoStackItems pass) falls back to
            // the allocating overload rather than risk clearing the outer call's buffer.
            if (gate == null || !gate.Enabled || nestingDepth != 1 || activeResult != null)
                return Physics.OverlapSphere(position, radius, mask);
            try
            {
                int count;
                while (true)
                {
                    // The NonAlloc overload returns at most the buffer length, so a full buffer
                    // may mean truncated hits. For example, 70 hits in 64 slots returns 64, the
                    // buffer grows to 128, and the retry returns 70.
                    count = Physics.OverlapSphereNonAlloc(position, radius, queryBuffer, mask);
                    if (count < queryBuffer.Length) break;
                    // At the 1024-slot cap a still-full buffer cannot prove completeness, so the
                    // allocating overload answers instead.
                    if (queryBuffer.Length >= MaxNonAllocCount)
                    {
                        Array.Clear(queryBuffer, 0, count);
                        return Physics.OverlapSphere(position, radius, mask);
                    }
                    queryBuffer = new Collider[Math.Min(queryBuffer.Length * 2, MaxNonAllocCount)];
                }
                // Zero hits return the shared empty array, and nothing is marked active.
                if (count == 0) return Empty;
                // Cache one array per distinct returned length so the caller always
                // receives an array of exactly the hit count.
                if (!resultArrays.TryGetValue(count, out var cached))
                {
                    // Once 32 distinct lengths are cached, a new length allocates rather than grow
                    // the cache.
                    if (resultArrays.Count >= MaxCachedSizes)
                    {
                        Array.Clear(queryBuffer, 0, count);
                        return Physics.OverlapSphere(position, radius, mask);
                    }
                    cached = new Collider[count];
                    resultArrays.Add(count, cached);
                }
                Array.Copy(queryBuffer, cached, count);
                // Drop references promptly.
                Array.Clear(queryBuffer, 0, count);
                // Lends the array for this pass, and the next query in the same pass sees this and
                // allocates.
                activeResult = cached;
                RuntimeStats.Inc(ref RuntimeStats.GroundLootQueriesReused);
                return cached;
            }
            catch
            {
                // A failed query must not leak the partially filled shared buffer
                // into an unrelated query.
                if (activeResult != null)
                {
                    // Clears a lent array before falling back, so its stale colliders cannot
                    // appear in the next pass.
                    Array.Clear(activeResult, 0, activeResult.Length);
                    activeResult = null;
                }
                return Physics.OverlapSphere(position, radius, mask);
            }
        }

        private static Exception AfterAutoStack(Exception __exception)
        {
            // An exit without a matching entry leaves the state alone. The exception is passed
            // through unchanged either way.
            if (nestingDepth <= 0) return __exception;
            // Only the outermost exit releases the lent array, so nested exits cannot clear it
            // while the outer pass still reads it.
            if (nestingDepth == 1 && activeResult != null)
            {
                Array.Clear(activeResult, 0, activeResult.Length);
                activeResult = null;
            }
            nestingDepth--;
            return __exception;
        }

        /// <summary>
        /// Returns the fields to their startup values, so a later install starts with no lent array
        /// and no stale depth.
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
}
