/*
 * Turns on GPU instancing for shared materials whose names are on a configured material list, but
 * only for mesh renderers inside prefabs named on a configured prefab list. It records every
 * material it switches so Restore can put it back. Tick drives everything: it restores when the
 * feature is off or blocked, and it restores and reparses when either list's text changes.
 * Otherwise it walks the prefab list a few names per call, every 50 ms, then waits 10 seconds
 * after a full pass. The changed map, processed set and cursor are shared state that Restore
 * resets together.
 */
using System;
using System.Collections.Generic;
using RalsaLia.Config;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>Enables Unity GPU instancing only for materials on an exact
    /// player-selected prefab list. Shaders and materials are never assigned.</summary>
    internal static class GpuInstancingService
    {
        /// <summary>
        /// Each material this class switched on, with its guard and the shader it had at write
        /// time; ContainsKey keeps a material shared by several prefabs from being recorded twice.
        /// </summary>
        private static readonly Dictionary<Material, OwnedMaterialState> changed =
            new Dictionary<Material, OwnedMaterialState>();
        /// <summary>
        /// Names stay here until Restore, so later passes skip them while the cursor still
        /// advances; only names whose prefab was missing are tried again.
        /// </summary>
        private static readonly HashSet<string> processed =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Raw list text from the last reparse, compared ordinally each tick to detect edits.
        /// </summary>
        private static string lastPrefabList = "";
        private static string lastMaterialList = "";
        private static string[] prefabs = new string[0];
        private static readonly HashSet<string> materials = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Counts materials left as found by Restore, shown in the ownership report.
        /// </summary>
        private static int deferredRestoreCount;
        private static float nextScan;
        private static int cursor;

        /// <summary>
        /// Restore writes back only when the material still has ShaderAtWrite.
        /// </summary>
        private struct OwnedMaterialState
        {
            internal OwnedStateGuard<bool> Instancing;
            internal Shader ShaderAtWrite;
        }

        /// <summary>Batched compare/write with no periodic restore.</summary>
        internal static void Tick(OptimizerConfig config)
        {
            // Any one of these conditions disables the feature; Restore runs only when something
            // is still held.
            if (config == null || !config.Enabled.Value
                || config.ConservativeMode.Value
                || !config.GpuInstancing.Value
                || Application.isBatchMode
                || Compatibility.ModCompatibility.AbsoluteOverhaulInstalled
                || Compatibility.ExternalVisualModCatalog.CompetingSharedRendererInstalled)
            {
                if (changed.Count > 0 || processed.Count > 0) Restore();
                return;
            }

            // Null settings become empty text, so the comparison and Parse never see null.
            string prefabInput = config.GpuInstancingPrefabs.Value ?? "";
            string materialInput = config.GpuInstancingMaterials.Value ?? "";
            if (!StringComparer.Ordinal.Equals(prefabInput, lastPrefabList)
                || !StringComparer.Ordinal.Equals(materialInput, lastMaterialList))
            {
                // Restore runs before reparsing, so materials changed under the old lists are
                // returned first.
                Restore();
                lastPrefabList = prefabInput;
                lastMaterialList = materialInput;
                prefabs = Parse(prefabInput);
                materials.Clear();
                foreach (string name in Parse(materialInput)) materials.Add(name);
                cursor = 0;
            }

            // Losing the scene restores everything, and because processed is cleared, the prefabs
            // are scanned again when a scene exists.
            if (ZNetScene.instance == null) { Restore(); return; }
            if (prefabs.Length == 0 || materials.Count == 0) return;

            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.05f;
            // The configured count is clamped to 1..8; for example, 20 becomes 8. Skipped or
            // already processed names also use up the budget.
            int budget = Mathf.Clamp(config.GpuInstancingPrefabsPerTick.Value, 1, 8);
            while (budget-- > 0 && cursor < prefabs.Length)
            {
                // The cursor moves before the try, so a prefab that throws still advances the
                // scan.
                string name = prefabs[cursor++];
                if (processed.Contains(name)) continue;
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // A missing prefab is not marked processed, so a later pass tries it again.
                    if (prefab == null) continue;
                    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        MeshRenderer renderer = renderers[r];
                        if (renderer == null) continue;
                        // Shared materials are edited, so the change reaches every renderer that
                        // uses the asset.
                        Material[] slots = renderer.sharedMaterials;
                        for (int s = 0; s < slots.Length; s++)
                        {
                            Material material = slots[s];
                            // Queues above 2500 are skipped, which leaves out Unity's transparent
                            // range; unsupported shaders and materials already tracked are also
                            // skipped.
                            if (material == null || !materials.Contains(material.name)
                                || material.renderQueue > 2500 || material.shader == null
                                || !SystemInfo.supportsInstancing
                                || !material.shader.isSupported
                                || changed.ContainsKey(material)) continue;
                            // Materials that already have instancing on are not recorded, so
                            // Restore never turns off instancing this class did not turn on.
                            if (!material.enableInstancing)
                            {
                                changed.Add(material, new OwnedMaterialState
                                {
                                    Instancing = new OwnedStateGuard<bool>(
                                        material.enableInstancing, true),
                                    ShaderAtWrite = material.shader
                                });
                                material.enableInstancing = true;
                            }
                        }
                    }
                    // A prefab counts as processed only after all its renderers were visited.
                    processed.Add(name);
                }
                catch (Exception exception)
                {
                    Launch.LogWarning("GPU Instancing skipped prefab '" + name
                        + "': " + exception.Message);
                    processed.Add(name); // do not retry a throwing prefab every 50 ms.
                }
            }
            // Example: 12 names at budget 4 take three calls 50 ms apart, then the next pass waits
            // 10 s.
            if (cursor >= prefabs.Length)
            {
                cursor = 0;
                nextScan = Time.unscaledTime + 10f;
            }
        }

        internal static string BuildOwnershipReport()
        {
            return "scope=BCO_EXPLICIT_MATERIAL_ALLOWLIST_ONLY\ntrackedMaterials="
                + changed.Count
                + "\nrestoreSkippedForeignState=" + deferredRestoreCount + "\n";
        }

        /// <summary>
        /// Splits on ';', trims each entry and drops blanks and ordinal duplicates, keeping
        /// first-seen order: " a; b ;a;;" gives ["a","b"].
        /// </summary>
        private static string[] Parse(string input)
        {
            string[] raw = input.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> output = new List<string>(raw.Length);
            foreach (string value in raw)
            {
                string trimmed = value.Trim();
                if (trimmed.Length > 0 && !output.Contains(trimmed)) output.Add(trimmed);
            }
            return output.ToArray();
        }

        /// <summary>Best-effort cleanup for BCO-owned material property state.</summary>
        internal static void Restore()
        {
            foreach (KeyValuePair<Material, OwnedMaterialState> pair in changed)
            {
                Material material = pair.Key;
                // Destroyed materials compare equal to null and are skipped; Clear drops their
                // entries.
                if (material == null) continue;
                try
                {
                    bool previous;
                    // If the shader changed or the guard yields no previous value, the material is
                    // left as it is and counted.
                    if (material.shader == pair.Value.ShaderAtWrite
                        && pair.Value.Instancing.TryGetPrevious(
                            material.enableInstancing, out previous))
                        material.enableInstancing = previous;
                    else
                        deferredRestoreCount++;
                }
                catch (Exception exception)
                {
                    deferredRestoreCount++;
                    Launch.LogWarning("GPU Instancing ownership restore failed: "
                        + exception.GetType().Name);
                }
            }
            // Entries are dropped even when they were not written back, so they are no longer
            // tracked.
            changed.Clear();
            processed.Clear();
            // A zero nextScan lets the next Tick start a fresh scan at once.
            nextScan = 0f;
            cursor = 0;
        }
    }
}
