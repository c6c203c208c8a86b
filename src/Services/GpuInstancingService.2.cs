/*
 * Turns on GPU instancing for allowlisted materials that appear on allowlisted prefabs, and
 * records enough to undo each change. Tick parses the two semicolon lists from settings and walks
 * the prefab list a few entries per scan. Every material it switches on goes into changed, and
 * Restore reverts only those whose shader and flag still match the write. Any disabling condition,
 * a list edit or a missing ZNetScene triggers a full Restore. OwnedStateGuard holds each
 * before/written pair, and ReusableBufferPool is a small shared array pool with its own counters.
 */
using RalsaLia.Config;
using RalsaLia.Compatibility;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>
    /// Holds a value from before a write together with the value written; the earlier value is
    /// handed back only while still owned and only if the observed value still equals the written
    /// one, so later changes are left alone.
    /// </summary>
    internal struct OwnedStateGuard<T>
    {
        private readonly T before;
        private readonly T expected;
        private bool owned;

        internal OwnedStateGuard(T before, T expected)
        {
            this.before = before;
            this.expected = expected;
            owned = true;
        }

        internal bool TryGetPrevious(T observed, out T previous)
        {
            previous = before;
            return owned && EqualityComparer<T>.Default.Equals(expected, observed);
        }

        /// <summary>
        /// After this, TryGetPrevious returns false whatever value it observes.
        /// </summary>
        internal void Disown() { owned = false; }
    }

    internal static class ReusableBufferPool<T>
    {
        // Bound idle pool growth while avoiding allocation churn in hot helpers.
        private const int MaximumPooledLength = 256;
        private const int MaximumRetainedArrays = 4;
        private static readonly Stack<T[]> free = new Stack<T[]>(MaximumRetainedArrays);
        private static int reused;
        private static int created;

        /// <summary>
        /// Pooled sizes are powers of two, so a request for 100 gets 128; requests of zero or less,
        /// or above 256, bypass the pool.
        /// </summary>
        internal static T[] Rent(int minimumLength)
        {
            if (minimumLength <= 0) return new T[0];
            if (minimumLength > MaximumPooledLength) { System.Threading.Interlocked.Increment(ref created); return new T[minimumLength]; }
            int size = 1;
            while (size < minimumLength) size <<= 1;
            lock (free)
            {
                // Only the top array is checked, so if that array is too small a new one is
                // allocated even when a larger array sits lower in the stack.
                if (free.Count != 0 && free.Peek().Length >= size)
                {
                    reused++;
                    return free.Pop();
                }
            }
            System.Threading.Interlocked.Increment(ref created);
            return new T[size];
        }

        internal static void Return(T[] buffer)
        {
            if (buffer == null) return;
            // Arrays are cleared before the size check, so even arrays that are not kept drop
            // their references; at most four are retained.
            Array.Clear(buffer, 0, buffer.Length);
            if (buffer.Length == 0 || buffer.Length > MaximumPooledLength) return;
            lock (free)
            {
                if (free.Count < MaximumRetainedArrays) free.Push(buffer);
            }
        }

        internal static string BuildDiagnosticReport()
        {
            lock (free)
            {
                return "pool=" + typeof(T).Name + " retained=" + free.Count +
                    " reused=" + reused + " created=" + created +
                    " maxArrays=" + MaximumRetainedArrays +
                    " maxLength=" + MaximumPooledLength;
            }
        }

        internal static void Clear() { lock (free) free.Clear(); }
    }

    internal static class GpuInstancingService
    {
        private struct OwnedMaterialState
        {
            internal OwnedStateGuard<bool> Instancing;
            internal Shader ShaderAtWrite;
        }

        /// <summary>
        /// Keyed by material instance; stores the flag state and the shader at the time of the
        /// write so that Restore can check both.
        /// </summary>
        private static readonly Dictionary<Material, OwnedMaterialState> changed = new Dictionary<Material, OwnedMaterialState>();
        /// <summary>
        /// Prefab names already handled, including ones that threw, so each is scanned once until
        /// Restore clears the set.
        /// </summary>
        private static readonly HashSet<string> processed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Counts restores that were skipped because the shader or flag changed after the write, or
        /// because the restore threw.
        /// </summary>
        private static int deferredRestoreCount;
        private static string lastPrefabList = "";
        private static string lastMaterialList = "";
        private static string[] prefabs = new string[0];
        private static readonly HashSet<string> materials = new HashSet<string>(StringComparer.Ordinal);
        private static float nextScan;
        /// <summary>
        /// Position in prefabs, so a scan resumes where the previous one stopped.
        /// </summary>
        private static int cursor;

        internal static void Tick(OptimizerConfig config)
        {
            // When any setting, batch mode or a detected competing mod disables the service, owned
            // changes are undone; the count check stops Restore from running again every frame.
            if (config == null || !config.Enabled.Value || config.ConservativeMode.Value ||
                !config.GpuInstancing.Value || Application.isBatchMode || ModCompatibility.AbsoluteOverhaulInstalled ||
                ExternalVisualModCatalog.CompetingSharedRendererInstalled)
            {
                if (changed.Count != 0 || processed.Count != 0) Restore();
                return;
            }

            string prefabText = config.GpuInstancingPrefabs.Value ?? "";
            string materialText = config.GpuInstancingMaterials.Value ?? "";
            // An edited list first undoes all current writes, so materials dropped from the
            // allowlist get their old flag back.
            if (prefabText != lastPrefabList || materialText != lastMaterialList)
            {
                Restore();
                lastPrefabList = prefabText;
                lastMaterialList = materialText;
                prefabs = Parse(prefabText);
                materials.Clear();
                foreach (string material in Parse(materialText)) materials.Add(material);
                cursor = 0;
            }

            // Without a ZNetScene no prefab can be looked up, so all tracked changes are undone.
            if (ZNetScene.instance == null) { Restore(); return; }
            if (prefabs.Length == 0 || materials.Count == 0) return;
            // Scans run at most every 0.05 seconds and handle 1 to 8 prefabs each; a setting of 20
            // still handles 8.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.05f;
            int budget = Mathf.Clamp(config.GpuInstancingPrefabsPerTick.Value, 1, 8);
            while (budget-- > 0 && cursor < prefabs.Length)
            {
                string name = prefabs[cursor++];
                if (processed.Contains(name)) continue;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // A prefab that is not found is not marked processed, so it is tried again on
                    // the next pass.
                    if (prefab == null) continue;
                    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (MeshRenderer renderer in renderers)
                    {
                        if (renderer == null) continue;
                        Material[] sharedMaterials = renderer.sharedMaterials;
                        for (int i = 0; i < sharedMaterials.Length; i++)
                        {
                            Material material = sharedMaterials[i];
                            // A material qualifies only if its name is on the allowlist, its
                            // render queue is 2500 or below, instancing and its shader are
                            // supported, and it is not already tracked.
                            if (material == null || !materials.Contains(material.name) || material.renderQueue > 2500 ||
                                material.shader == null || !SystemInfo.supportsInstancing || !material.shader.isSupported ||
                                changed.ContainsKey(material)) continue;
                            // Only materials that had instancing off are recorded, so Restore
                            // never switches off instancing that was already on.
                            if (!material.enableInstancing)
                            {
                                changed.Add(material, new OwnedMaterialState {
                                    Instancing = new OwnedStateGuard<bool>(material.enableInstancing, true),
                                    ShaderAtWrite = material.shader });
                                material.enableInstancing = true;
                            }
                        }
                    }
                    processed.Add(name);
                }
                catch (Exception ex)
                {
                    Launch.LogWarning("GPU Instancing skipped prefab '" + name + "': " + ex.Message);
                    // A prefab that threw is still marked processed, so it is not retried on every
                    // scan.
                    processed.Add(name);
                }
            }
            // After the last entry the cursor wraps and the next pass waits 10 seconds.
            if (cursor >= prefabs.Length) { cursor = 0; nextScan = Time.unscaledTime + 10f; }
        }

        internal static string BuildOwnershipReport()
        {
            return "scope=BCO_EXPLICIT_MATERIAL_ALLOWLIST_ONLY\n" +
                "trackedMaterials=" + changed.Count + "\n" +
                "restoreSkippedForeignState=" + deferredRestoreCount + "\n";
        }

        private static string[] Parse(string input)
        {
            // Splits on ';', trims each entry and drops empty entries and repeats while keeping
            // order, so " a; b;;a " gives a and b.
            string[] raw = input.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> values = new List<string>(raw.Length);
            foreach (string entry in raw)
            {
                string value = entry.Trim();
                if (value.Length != 0 && !values.Contains(value)) values.Add(value);
            }
            return values.ToArray();
        }

        internal static void Restore()
        {
            foreach (KeyValuePair<Material, OwnedMaterialState> ownership in changed)
            {
                Material material = ownership.Key;
                if (material == null) continue;
                bool previous;
                try
                {
                    // The old flag is written back only if the shader is the same object and the
                    // flag still reads true; otherwise the material is left as it is and counted
                    // as skipped.
                    if (ReferenceEquals(material.shader, ownership.Value.ShaderAtWrite) &&
                        ownership.Value.Instancing.TryGetPrevious(material.enableInstancing, out previous))
                        material.enableInstancing = previous;
                    else
                        deferredRestoreCount++;
                }
                catch (Exception ex) { deferredRestoreCount++; Launch.LogWarning("GPU Instancing ownership restore failed: " + ex.GetType().Name); }
            }
            // All tracking is cleared and nextScan is zeroed, so the next Tick can scan at once
            // from the first prefab.
            changed.Clear();
            processed.Clear();
            nextScan = 0f;
            cursor = 0;
        }
    }
}
