/*
 * Two static services run from per-frame Tick calls. GpuInstancingService walks a configured
 * prefab list a few entries at a time and turns on instancing for allowlisted materials that pass
 * render-queue and shader checks. For each material it changes, it records the prior value and the
 * shader in use, so Restore only undoes state it still owns. TerrainMeshCacheService fingerprints
 * heightmap inputs read through reflected private fields. Capture clones a finished render mesh
 * into a snapshot keyed by zone, TryRestore swaps a matching clone in, and Tick evicts
 * least-recently-used snapshots and shows shadowless previews of cached zones that are not loaded.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalsaLia.Services {
    /// <summary>
    /// All state is static; it is reset by Restore whenever the config lists, the enable conditions
    /// or the ZNetScene instance change.
    /// </summary>
    internal static class GpuInstancingService {
        private static readonly Dictionary<Material, OwnedMaterialState> changed = new Dictionary<Material, OwnedMaterialState>();
        /// <summary>
        /// Each entry is matched case-insensitively as a substring of the shader name, so a shader
        /// named "Custom/WaterSurface" is rejected.
        /// </summary>
        private static readonly string[] UnsupportedShaderFamilies = { "terrain", "water", "ocean", "particle", "skybox", "cloud", "liquid" };
        /// <summary>
        /// Holds the names of prefabs already scanned, including ones that threw. Only Restore
        /// clears it, so a completed pass skips these names until the config or the scene changes.
        /// </summary>
        private static readonly HashSet<string> processed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// These hold the raw config strings from the last parse; any difference on a later Tick
        /// forces a Restore and a reparse.
        /// </summary>
        private static string lastPrefabList = "";
        private static string lastMaterialList = "";
        private static string[] prefabs = new string[0];
        private static readonly HashSet<string> materials = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Counts materials left unrestored because their shader changed, the guard declined, or an
        /// exception occurred. It is only reported and never reset.
        /// </summary>
        private static int deferredRestoreCount;
        /// <summary>
        /// Uses unscaled time so a paused game or a changed time scale does not stall scanning.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Index of the next prefab to examine; advancing it across ticks spreads the scan over
        /// several frames.
        /// </summary>
        private static int cursor;
        private static ZNetScene scene;

        /// <summary>
        /// ShaderAtWrite lets Restore see that the shader was swapped after the write, and in that
        /// case leave the material alone.
        /// </summary>
        private struct OwnedMaterialState {
            internal OwnedStateGuard<bool> Instancing;
            internal Shader ShaderAtWrite;
        }

        /// <summary>
        /// Scans at most every 0.05 s and examines up to 1–8 prefabs per scan. With 20 prefabs and
        /// a budget of 4, a full pass takes 5 scans, about 0.25 s, and the next pass then waits 10
        /// s.
        /// </summary>
        internal static void Tick(Config.OptimizerConfig config) {
            if (config == null || !config.Enabled.Value || config.ConservativeMode.Value || !config.GpuInstancing.Value || Application.isBatchMode
                || Compatibility.ModCompatibility.AbsoluteOverhaulInstalled || Compatibility.ModCompatibility.FarLandsInstalled
                || Compatibility.ExternalVisualModCatalog.CompetingSharedRendererInstalled || Compatibility.ModCompatibility.ValheimEnhancedEditionInstalled
                || Compatibility.ModCompatibility.ValheimPerformanceOverhaulInstalled) {
                // Reverts earlier changes when the feature is off or an excluded mod is present;
                // the count check keeps Restore from running every frame when nothing is held.
                if (changed.Count > 0 || processed.Count > 0) Restore();
                return;
            }
            string configPrefabs = config.GpuInstancingPrefabs.Value ?? ""; string configMaterials = config.GpuInstancingMaterials.Value ?? "";
            // Restore runs before the lists are replaced, so materials enabled under the old
            // allowlist are reverted rather than forgotten.
            if (configPrefabs != lastPrefabList || configMaterials != lastMaterialList) { Restore(); lastPrefabList = configPrefabs; lastMaterialList = configMaterials; prefabs = Parse(configPrefabs); materials.Clear(); foreach (var s in Parse(configMaterials)) materials.Add(s); cursor = 0; }
            // The scene comparison and Restore come before the null check, so leaving the world
            // also reverts the materials.
            var current = ZNetScene.instance; if (!ReferenceEquals(scene, current)) { Restore(); scene = current; } if (current == null) return; if (prefabs.Length == 0 || materials.Count == 0) return;
            if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + 0.05f;
            // `budget-- > 0` runs the body exactly budget times. Names already processed still use
            // up one unit of budget.
            int budget = Mathf.Clamp(config.GpuInstancingPrefabsPerTick.Value, 1, 8); while (budget-- > 0 && cursor < prefabs.Length) {
                var name = prefabs[cursor++]; if (processed.Contains(name)) continue;
                // A prefab missing from the scene hits `continue` before processed.Add, so it is
                // retried on the next pass. The `true` argument includes inactive child renderers.
                try { var prefab = current.GetPrefab(name); if (!prefab) continue; var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (var renderer in renderers) { if (!renderer || !EligibleRenderer(renderer)) continue; foreach (var material in renderer.sharedMaterials) {
                        // Skips queues above 2500, the transparent range. ContainsKey stops a
                        // material shared by several prefabs from being recorded twice, which
                        // would make Add throw.
                        if (!material || !materials.Contains(material.name) || material.renderQueue > 2500 || !material.shader || !EligibleShader(material.shader) || !SystemInfo.supportsInstancing || !material.shader.isSupported || changed.ContainsKey(material)) continue;
                        // Materials that already have instancing on are not recorded, so Restore
                        // never turns off instancing that this service did not turn on.
                        if (!material.enableInstancing) { changed.Add(material, new OwnedMaterialState { Instancing = new OwnedStateGuard<bool>(material.enableInstancing, true), ShaderAtWrite = material.shader }); material.enableInstancing = true; }
                    } }
                    // A prefab is marked only after all its renderers are handled; the catch also
                    // marks it, so a prefab that throws is not retried on every pass.
                    processed.Add(name);
                } catch (Exception e) { Launch.LogWarning("GPU Instancing skipped prefab '" + name + "': " + e.Message); processed.Add(name); }
            }
            // After the last prefab, the cursor wraps and the next pass is delayed by 10 s.
            if (cursor >= prefabs.Length) { cursor = 0; nextScan = Time.unscaledTime + 10f; }
        }
        private static bool EligibleShader(Shader shader) { if (shader == null || !shader.isSupported) return false; string name = shader.name; if (string.IsNullOrEmpty(name)) return false; for (int i = 0; i < UnsupportedShaderFamilies.Length; i++) if (name.IndexOf(UnsupportedShaderFamilies[i], StringComparison.OrdinalIgnoreCase) >= 0) return false; return true; }
        /// <summary>
        /// GetComponentInParent also checks the renderer's own object, so a renderer on a
        /// heightmap, water volume or particle system is excluded, as well as one beneath them.
        /// </summary>
        private static bool EligibleRenderer(MeshRenderer renderer) { return !renderer.GetComponentInParent<Heightmap>() && !renderer.GetComponentInParent<WaterVolume>() && !renderer.GetComponentInParent<ParticleSystem>(); }
        /// <summary>
        /// Reports the number of materials currently tracked and the cumulative deferred-restore
        /// count.
        /// </summary>
        internal static string BuildOwnershipReport() { return "scope=BCO_EXPLICIT_MATERIAL_ALLOWLIST_ONLY\ntrackedMaterials=" + changed.Count + "\nrestoreSkippedForeignState=" + deferredRestoreCount + "\n"; }
        /// <summary>
        /// Splits on ';', trims each entry, and drops blanks and repeats while keeping first-seen
        /// order: "a; b;;a" gives ["a","b"].
        /// </summary>
        private static string[] Parse(string input) { string[] r = input.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); var list = new List<string>(r.Length); foreach (var item in r) { var t = item.Trim(); if (t.Length > 0 && !list.Contains(t)) list.Add(t); } return list.ToArray(); }
        /// <summary>
        /// Reverts a material only if its shader is still the one seen at write time and the guard
        /// returns a previous value; otherwise it counts a deferral. Tracking is cleared either
        /// way, so deferred materials are then forgotten.
        /// </summary>
        internal static void Restore() { foreach (var pair in changed) {
            // Materials Unity has already destroyed compare as false here and are skipped.
            Material m = pair.Key; if (!m) continue;
            try {
                bool current;
                if (ReferenceEquals(m.shader, pair.Value.ShaderAtWrite) && pair.Value.Instancing.TryGetPrevious(m.enableInstancing, out current)) m.enableInstancing = current; else deferredRestoreCount++;
            } catch (Exception e) { deferredRestoreCount++; Launch.LogWarning("GPU Instancing ownership restore failed: " + e.GetType().Name); }
        } changed.Clear(); processed.Clear(); scene = null; nextScan = 0f; cursor = 0; }
    }

}
namespace RalsaLia.Services {

    /// <summary>
    /// Snapshots are keyed by the rounded heightmap position. LiveZones holds zones whose real
    /// heightmap is loaded, so no preview is drawn over real terrain.
    /// </summary>
    internal static class TerrainMeshCacheService {
        /// <summary>
        /// Each field resolves to null if the name is absent, which makes Supported false and turns
        /// the cache off.
        /// </summary>
        private static readonly FieldInfo Heights = AccessTools.Field(typeof(Heightmap), "m_heights");
        private static readonly FieldInfo Width = AccessTools.Field(typeof(Heightmap), "m_width");
        private static readonly FieldInfo Scale = AccessTools.Field(typeof(Heightmap), "m_scale");
        private static readonly FieldInfo DistantLod = AccessTools.Field(typeof(Heightmap), "m_isDistantLod");
        private static readonly FieldInfo Biomes = AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
        private static readonly FieldInfo RenderMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");
        private static readonly FieldInfo CachedBounds = AccessTools.Field(typeof(Heightmap), "m_bounds");
        private static readonly FieldInfo CachedSphere = AccessTools.Field(typeof(Heightmap), "m_boundingSphere");
        private static readonly FieldInfo MeshFilterField = AccessTools.Field(typeof(Heightmap), "m_meshFilter");
        /// <summary>
        /// TerrainComp is resolved by name; FindTerrainCompiler is used to exclude zones with
        /// terrain modifications from caching.
        /// </summary>
        private static readonly Type TerrainCompilerType = AccessTools.TypeByName("TerrainComp");
        private static readonly MethodInfo FindTerrainCompiler = TerrainCompilerType == null ? null :
            AccessTools.Method(TerrainCompilerType, "FindTerrainCompiler", new Type[] { typeof(Vector3) });
        /// <summary>
        /// Plugin identifiers checked in Chainloader.PluginInfos; if any of them is loaded, the
        /// cache is disabled.
        /// </summary>
        private const string ForeignTerrainGuid = "com.dreich.performantterrain";
        private const string ForeignFarGuid = "com.renderheim";
        private const string ForeignVcpGuid = "MidnightsFX.ValheimCommunityPatch";
        /// <summary>
        /// The sample limits interact with the width check. Width 511 gives 512² = 262144 samples
        /// and is accepted, but width 512 gives 513² = 263169, above this limit, so it is rejected.
        /// </summary>
        private const int MinHeightSamples = 16;
        private const int MaxHeightSamples = 262144;
        /// <summary>
        /// Meshes above these vertex or first-submesh index counts are not captured.
        /// </summary>
        private const int MaxMeshVertices = 131072;
        private const int MaxMeshIndices = 786432;

        /// <summary>
        /// Requires every reflected member to be found and the mesh and filter fields to hold the
        /// expected types.
        /// </summary>
        internal static bool Supported { get {
            return Heights != null && Width != null && Scale != null && DistantLod != null && Biomes != null
                && RenderMesh != null && MeshFilterField != null && CachedBounds != null && CachedSphere != null
                && FindTerrainCompiler != null
                && typeof(Mesh).IsAssignableFrom(RenderMesh.FieldType)
                && typeof(MeshFilter).IsAssignableFrom(MeshFilterField.FieldType);
        } }
        private static bool CacheEnabled(Config.OptimizerConfig cfg) {
            return cfg != null && cfg.Enabled.Value && cfg.TerrainMeshCache.Value && !cfg.ConservativeMode.Value && !Application.isBatchMode
                && Patches.TerrainMeshCachePatches.CanManage && !Compatibility.ModCompatibility.ValheimTuneInstalled
                && !Compatibility.ModCompatibility.FarLandsInstalled
                && !Chainloader.PluginInfos.ContainsKey(ForeignTerrainGuid)
                && !Chainloader.PluginInfos.ContainsKey(ForeignFarGuid)
                && !Chainloader.PluginInfos.ContainsKey(ForeignVcpGuid)
                && !Compatibility.ModCompatibility.ValheimEnhancedEditionInstalled
                && !Compatibility.ModCompatibility.ValheimPerformanceOverhaulInstalled
                && Supported;
        }
        private static bool PreviewEnabled(Config.OptimizerConfig cfg) { return CacheEnabled(cfg) && cfg.TerrainFarPreview.Value && !cfg.ConservativeMode.Value; }
        /// <summary>
        /// The position is quantized to 1/16 unit: x = 64.03 gives 1024.48, which rounds to 1024.
        /// Heightmaps less than about 1/32 unit apart therefore share a key.
        /// </summary>
        private struct ZoneKey : IEquatable<ZoneKey> {
            internal readonly int X, Y, Z;
            internal ZoneKey(Vector3 p) { X = Mathf.RoundToInt(p.x * 16f); Y = Mathf.RoundToInt(p.y * 16f); Z = Mathf.RoundToInt(p.z * 16f); }
            public bool Equals(ZoneKey o) { return X == o.X && Y == o.Y && Z == o.Z; }
            public override bool Equals(object o) { return o is ZoneKey && Equals((ZoneKey)o); }
            public override int GetHashCode() { unchecked { return (X * 397 ^ Y) * 397 ^ Z; } }
        }
        /// <summary>
        /// Mesh is a clone owned by the snapshot and destroyed in Remove. Bounds and Sphere keep
        /// the boxed heightmap values that are written back on restore. UsedAt is the LRU stamp.
        /// </summary>
        private sealed class Snapshot {
            internal Mesh Mesh; internal Material[] Materials; internal MaterialPropertyBlock Properties;
            internal Vector3 Position; internal Quaternion Rotation; internal Vector3 Scale;
            internal ulong Signature; internal int ApproxBytes; internal long UsedAt; internal object Bounds; internal object Sphere;
            internal GameObject Preview;
        }
        private static readonly Dictionary<ZoneKey, Snapshot> Entries = new Dictionary<ZoneKey, Snapshot>();
        private static readonly HashSet<ZoneKey> LiveZones = new HashSet<ZoneKey>();
        /// <summary>
        /// Lets Clear collect the keys first, because Remove changes Entries and cannot run while
        /// Entries is being enumerated.
        /// </summary>
        private static readonly List<ZoneKey> Scratch = new List<ZoneKey>(128);
        private static ZNet world;
        private static ZoneSystem zoneSystem;
        /// <summary>
        /// usedBytes is the sum of the ApproxBytes values of all entries; touches only increases
        /// and supplies the UsedAt stamps.
        /// </summary>
        private static long budgetBytes, usedBytes, touches;
        private static int restores, captures, misses;
        private static float nextPreviewTick, nextLogTick;
        /// <summary>
        /// Ensures that only the first exception is logged; later failures still clear the cache,
        /// but without a log line.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// A new ZNet or ZoneSystem instance means a new world session, so every snapshot from the
        /// old one is dropped. The budget has a floor of 4 MiB: a setting of 0 gives 4194304 bytes.
        /// </summary>
        internal static bool Ready(Config.OptimizerConfig cfg) {
            if (!CacheEnabled(cfg) || ZNet.instance == null || ZoneSystem.instance == null) return false;
            if (!ReferenceEquals(world, ZNet.instance) || !ReferenceEquals(zoneSystem, ZoneSystem.instance)) {
                Clear(); world = ZNet.instance; zoneSystem = ZoneSystem.instance;
            }
            budgetBytes = (long)Math.Max(4, cfg.TerrainCacheMemoryMB.Value) * 1024L * 1024L;
            return true;
        }
        // Input fingerprint: size, scale, position, corner biomes and heights, hashed with 64-bit FNV-1a.
        private static bool TryKeyAndSignature(Heightmap heightmap, out ZoneKey key, out ulong signature) {
            // The outputs are set first, so every false return leaves default values.
            key = default(ZoneKey); signature = 0UL;
            try {
                // Any reflection or cast failure falls into the catch and returns false. Distant
                // LOD heightmaps are never keyed.
                if (heightmap == null || (bool)DistantLod.GetValue(heightmap)) return false;
                IList<float> heights = Heights.GetValue(heightmap) as IList<float>;
                if (heights == null || heights.Count < MinHeightSamples || heights.Count > MaxHeightSamples) return false;
                int width = (int)Width.GetValue(heightmap);
                // The height array must be (width+1)²; width 64 needs 4225 samples.
                if (width < 8 || width > 512 || heights.Count != (width + 1) * (width + 1)) return false;
                float scale = (float)Scale.GetValue(heightmap);
                if (scale <= 0f || !IsFinite(scale)) return false;
                Array corners = Biomes.GetValue(heightmap) as Array;
                if (corners == null || corners.Length != 4) return false;
                Vector3 pos = heightmap.transform.position;
                if (!IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(pos.z)) return false;
                // Zones with a terrain compiler hold edited terrain and are never cached.
                if (FindTerrainCompiler.Invoke(null, new object[] { pos }) != null) return false;
                key = new ZoneKey(pos);
                ulong h = 14695981039346656037UL;
                // Each value enters the fingerprint as the uint of its GetHashCode, so changing
                // any single sample changes the signature.
                Mix(ref h, (uint)width); Mix(ref h, (uint)scale.GetHashCode());
                Mix(ref h, (uint)pos.x.GetHashCode()); Mix(ref h, (uint)pos.y.GetHashCode()); Mix(ref h, (uint)pos.z.GetHashCode());
                for (int i = 0; i < 4; i++) { object c = corners.GetValue(i); if (c == null) return false; Mix(ref h, (uint)c.GetHashCode()); }
                for (int i = 0; i < heights.Count; i++) { float v = heights[i]; if (!IsFinite(v)) return false; Mix(ref h, (uint)v.GetHashCode()); }
                signature = h;
                return true;
            } catch { return false; }
        }
        private static bool IsFinite(float f) { return !float.IsInfinity(f) && !float.IsNaN(f); }
        /// <summary>
        /// One FNV-1a step: xor first, then multiply, with 64-bit overflow wrapping under the
        /// default unchecked context.
        /// </summary>
        private static void Mix(ref ulong h, uint v) { h = (h ^ v) * 1099511628211UL; }
        /// <summary>
        /// Returns true only after the live render mesh has been replaced by a clone of a matching
        /// snapshot. On any other path the heightmap is left unchanged.
        /// </summary>
        internal static bool TryRestore(Heightmap heightmap) {
            Config.OptimizerConfig cfg = Launch.Settings;
            if (!Ready(cfg)) return false;
            ZoneKey key; ulong signature;
            if (!TryKeyAndSignature(heightmap, out key, out signature)) return false;
            // The zone is marked live even on a miss, so no preview is drawn where real terrain
            // exists.
            LiveZones.Add(key);
            Snapshot snapshot;
            if (!Entries.TryGetValue(key, out snapshot) || snapshot.Signature != signature || snapshot.Mesh == null) {
                // A signature mismatch means the terrain inputs changed. The stale entry is
                // evicted so it stops using budget.
                misses++; if (snapshot != null && snapshot.Signature != signature) Remove(key); return false;
            }
            try {
                MeshFilter filter = MeshFilterField.GetValue(heightmap) as MeshFilter;
                Mesh liveMesh = RenderMesh.GetValue(heightmap) as Mesh;
                // The filter must still show the heightmap's own render mesh; if something else
                // replaced it, the heightmap is left alone.
                if (filter == null || liveMesh == null || filter.sharedMesh != liveMesh) return false;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || !MaterialsMatch(renderer.sharedMaterials, snapshot.Materials)) return false;
                MeshCollider physics = heightmap.GetComponent<MeshCollider>();
                // If the collider shares the render mesh, destroying liveMesh below would affect
                // the collider too, so the restore is abandoned.
                if (physics != null && ReferenceEquals(physics.sharedMesh, liveMesh)) return false;
                // Cloning keeps the snapshot mesh intact for later restores and previews; the
                // clone belongs to the heightmap from here on.
                Mesh clone = UnityEngine.Object.Instantiate(snapshot.Mesh);
                if (clone == null) return false;
                clone.name = "BVO cached terrain render mesh";
                filter.sharedMesh = clone;
                RenderMesh.SetValue(heightmap, clone);
                CachedBounds.SetValue(heightmap, snapshot.Bounds);
                CachedSphere.SetValue(heightmap, snapshot.Sphere);
                // The old mesh is destroyed only after the filter and the field point to the
                // clone.
                UnityEngine.Object.Destroy(liveMesh);
                snapshot.UsedAt = ++touches; restores++;
                DestroyPreview(snapshot);
                return true;
            } catch (Exception e) {
                if (!warned) { warned = true; Launch.LogWarning("Terrain cache restore error; retaining vanilla on subsequent invocations: " + e.GetType().Name); }
                // Clear drops every snapshot and all live-zone tracking; later calls start again
                // from empty.
                Clear(); return false;
            }
        }
        internal static void Capture(Heightmap heightmap) {
            Config.OptimizerConfig cfg = Launch.Settings;
            if (!Ready(cfg)) return;
            ZoneKey key; ulong signature;
            if (!TryKeyAndSignature(heightmap, out key, out signature)) return;
            LiveZones.Add(key);
            try {
                Mesh live = RenderMesh.GetValue(heightmap) as Mesh;
                MeshFilter filter = MeshFilterField.GetValue(heightmap) as MeshFilter;
                if (live == null || filter == null || filter.sharedMesh != live || live.vertexCount < 3 ||
                    live.vertexCount > MaxMeshVertices || live.subMeshCount < 1 || live.GetIndexCount(0) > MaxMeshIndices) return;
                Renderer renderer = filter.GetComponent<Renderer>(); if (renderer == null) return;
                Material[] mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0) return;
                foreach (Material m in mats) if (m == null) return;
                Snapshot existing;
                // For an unchanged zone, only the LRU stamp is refreshed; no new clone is made.
                if (Entries.TryGetValue(key, out existing) && existing.Signature == signature) { existing.UsedAt = ++touches; return; }
                Mesh clone = UnityEngine.Object.Instantiate(live); if (clone == null) return;
                int estimated = EstimateMeshBytes(live);
                // A mesh larger than the whole budget is never cached, and its clone is destroyed
                // straight away.
                if (estimated > budgetBytes) { UnityEngine.Object.Destroy(clone); return; }
                var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
                var value = new Snapshot { Mesh = clone, Materials = mats, Properties = block, Signature = signature,
                    ApproxBytes = estimated, Position = filter.transform.position, Rotation = filter.transform.rotation,
                    Scale = filter.transform.lossyScale, UsedAt = ++touches, Bounds = CachedBounds.GetValue(heightmap), Sphere = CachedSphere.GetValue(heightmap) };
                // Remove runs first, destroying any stale entry's mesh and subtracting its bytes
                // so usedBytes stays consistent, then the budget is enforced.
                Remove(key); Entries[key] = value; usedBytes += estimated; captures++;
                EnforceBudget();
            } catch (Exception e) { if (!warned) { warned = true; Launch.LogWarning("Terrain cache capture disabled after exception: " + e.GetType().Name); } Clear(); }
        }
        /// <summary>
        /// Allows 64 bytes per vertex and 4 per index. 4225 vertices and 24576 indices give 270400
        /// + 98304 = 368704 bytes. The result is capped at int.MaxValue.
        /// </summary>
        private static int EstimateMeshBytes(Mesh mesh) {
            long index = 0; for (int s = 0; s < mesh.subMeshCount; s++) index += mesh.GetIndexCount(s);
            long bytes = mesh.vertexCount * 64L + index * 4L;
            return (int)Math.Min(int.MaxValue, bytes);
        }
        /// <summary>
        /// Marks the zone as live and removes any preview so it does not overlap the loaded
        /// terrain.
        /// </summary>
        internal static void BecameLive(Heightmap h) { if (h == null) return; if (!CacheEnabled(Launch.Settings)) return; var key=new ZoneKey(h.transform.position); LiveZones.Add(key); Snapshot s; if (Entries.TryGetValue(key,out s)) DestroyPreview(s); }
        /// <summary>
        /// Unmarking the zone lets its cached snapshot be shown as a preview again.
        /// </summary>
        internal static void Destroyed(Heightmap h) { if (!CacheEnabled(Launch.Settings)) return; if(h!=null) LiveZones.Remove(new ZoneKey(h.transform.position)); }
        private static void DestroyPreview(Snapshot s) { if (s.Preview != null) UnityEngine.Object.Destroy(s.Preview); s.Preview = null; }
        /// <summary>
        /// Destroys the preview and the mesh together, because the preview renders the snapshot
        /// mesh directly.
        /// </summary>
        private static void Remove(ZoneKey key) {
            Snapshot s; if (!Entries.TryGetValue(key, out s)) return;
            DestroyPreview(s);
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            usedBytes -= s.ApproxBytes; Entries.Remove(key);
        }
        /// <summary>
        /// Each round scans all entries for the smallest UsedAt and evicts it, repeating until
        /// usage fits the budget.
        /// </summary>
        private static void EnforceBudget() {
            while (Entries.Count > 0 && usedBytes > budgetBytes) {
                bool found = false; ZoneKey oldest = default(ZoneKey); long oldestUse = long.MaxValue;
                foreach (var p in Entries) { if (p.Value.UsedAt < oldestUse) { oldestUse = p.Value.UsedAt; oldest = p.Key; found = true; } }
                if (!found) return; Remove(oldest);
            }
        }
        internal static void Tick(Config.OptimizerConfig cfg) {
            // Cheap early exit: the service is off and holds nothing.
            if ((cfg == null || !cfg.Enabled.Value || cfg.ConservativeMode.Value || !cfg.TerrainMeshCache.Value || Application.isBatchMode) && Entries.Count == 0 && LiveZones.Count == 0) return;
            // When the service is not ready but still holds entries or live zones, everything is
            // cleared.
            if (!Ready(cfg)) { if (Entries.Count > 0 || LiveZones.Count > 0) Clear(); return; }
            if (usedBytes > budgetBytes) EnforceBudget();
            if (cfg.Diagnostics.Value && Time.unscaledTime >= nextLogTick) { nextLogTick = Time.unscaledTime + 30f; Launch.LogDiagnostic("[terrain-cache] " + Diagnostics); }
            // Previews are re-evaluated at most every 0.25 s.
            if (Time.unscaledTime < nextPreviewTick) return;
            nextPreviewTick = Time.unscaledTime + 0.25f;
            bool allowPreview = PreviewEnabled(cfg);
            Camera cam = Camera.main;
            if (!allowPreview || cam == null || Player.m_localPlayer == null) { foreach (Snapshot s in Entries.Values) DestroyPreview(s); return; }
            // The minimum distance is clamped to 128–512 and the maximum to min+64 up to 1024.
            // Settings of 100 and 150 become 128 and 192. The comparisons below use squared
            // distances.
            float minD = Mathf.Clamp(cfg.TerrainFarMinDistance.Value, 128f, 512f), maxD = Mathf.Clamp(cfg.TerrainFarMaxDistance.Value, minD + 64f, 1024f);
            float minSq = minD * minD, maxSq = maxD * maxD; int maxPreviews = Mathf.Clamp(cfg.TerrainFarMaxMeshes.Value, 4, 64);
            Vector3 campos = cam.transform.position; int created = 0; bool createdThisTick = false;
            foreach (KeyValuePair<ZoneKey, Snapshot> pair in Entries) {
                Snapshot s = pair.Value;
                float sq = (s.Position - campos).sqrMagnitude;
                // Only zones with no loaded heightmap, strictly inside the distance ring, get a
                // preview.
                bool wanted = !LiveZones.Contains(pair.Key) && sq > minSq && sq < maxSq;
                // created also counts previews that already exist, so at most maxPreviews are
                // kept; wanted entries beyond that limit, in dictionary order, lose their preview.
                if (wanted && created < maxPreviews && MaterialsValid(s.Materials)) {
                    created++;
                    // At most one new GameObject is created per tick, so bringing 10 previews into
                    // view takes about 2.5 s.
                    if (s.Preview == null && !createdThisTick) {
                        GameObject preview = new GameObject("BVO visited terrain preview (no physics)");
                        preview.transform.position = s.Position; preview.transform.rotation = s.Rotation; preview.transform.localScale = s.Scale;
                        // The preview shares the snapshot mesh instead of cloning it, and it has
                        // no collider.
                        MeshFilter filter = preview.AddComponent<MeshFilter>(); filter.sharedMesh = s.Mesh;
                        MeshRenderer renderer = preview.AddComponent<MeshRenderer>(); renderer.sharedMaterials = s.Materials; renderer.SetPropertyBlock(s.Properties);
                        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                        s.Preview = preview;
                        createdThisTick = true;
                    }
                } else DestroyPreview(s);
            }
        }
        /// <summary>
        /// Slots are compared by reference and in order, so a different array holding the same
        /// materials still matches.
        /// </summary>
        private static bool MaterialsMatch(Material[] current, Material[] cached) {
            if (!MaterialsValid(current) || !MaterialsValid(cached) || current.Length != cached.Length) return false;
            for (int i = 0; i < current.Length; i++) if (!ReferenceEquals(current[i], cached[i])) return false;
            return true;
        }
        private static bool MaterialsValid(Material[] materials) {
            if (materials == null || materials.Length == 0) return false;
            for (int i = 0; i < materials.Length; i++) if (materials[i] == null) return false;
            return true;
        }
        /// <summary>
        /// Cache counters and the warned flag survive Clear; only entries, live zones, the byte
        /// total, the session references and the timers are reset.
        /// </summary>
        internal static void Clear() { Scratch.Clear(); foreach (ZoneKey key in Entries.Keys) Scratch.Add(key); foreach (ZoneKey key in Scratch) Remove(key); Scratch.Clear(); LiveZones.Clear(); usedBytes = 0L; world = null; zoneSystem = null; nextPreviewTick = 0f; nextLogTick = 0f; }
        /// <summary>
        /// Reports usage in MiB to one decimal; "hits" is the number of successful restores.
        /// </summary>
        internal static string Diagnostics { get { return "terrain-cache entries=" + Entries.Count.ToString() + " approxMiB=" + (usedBytes / 1048576f).ToString("F1") + " captured=" + captures.ToString() + " hits=" + restores.ToString() + " misses=" + misses.ToString(); } }
    }
}
