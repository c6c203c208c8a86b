/*
 * Keeps clones of terrain render meshes, keyed by heightmap position and fingerprinted by heights,
 * biomes, width and scale. When an identical heightmap is built again, the cached copy is swapped
 * in; Tick can also draw cached zones as shadowless preview objects when they lie in a distance
 * ring around the camera and are not live. Capture clones a heightmap's current render mesh, and
 * TryRestore replaces a freshly built mesh with a copy when the signature and materials still
 * match. Tick enforces the memory budget and manages previews. Every entry point first passes
 * Ready, which wipes the cache when the world or zone system instance changes. BecameLive and
 * Destroyed maintain the live-zone set that keeps previews off loaded zones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RalsaLia.Config;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>Client-visual cache of generated terrain Mesh topology.
    /// Contains no physics/network mesh, material or collider mutation.</summary>
    internal static class TerrainMeshCacheService
    {
        /// <summary>
        /// Reflected private members of Heightmap; if any of them is null, Supported is false and
        /// the cache stays off.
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
        /// TerrainComp is resolved by name, and its FindTerrainCompiler(Vector3) is used to exclude
        /// edited terrain; a missing type leaves the method null.
        /// </summary>
        private static readonly Type TerrainCompilerType = AccessTools.TypeByName("TerrainComp");
        private static readonly MethodInfo FindTerrainCompiler =
            TerrainCompilerType == null ? null : AccessTools.Method(
                TerrainCompilerType, "FindTerrainCompiler", new[] { typeof(Vector3) });
        /// <summary>
        /// One snapshot per quantized position; LiveZones holds keys of heightmaps currently
        /// reported as live.
        /// </summary>
        private static readonly Dictionary<ZoneKey, Snapshot> Entries = new Dictionary<ZoneKey, Snapshot>();
        private static readonly HashSet<ZoneKey> LiveZones = new HashSet<ZoneKey>();
        /// <summary>
        /// If any plugin with one of these three GUIDs is loaded, CacheEnabled returns false.
        /// </summary>
        private const string ForeignTerrainGuid = "com.dreich.performantterrain";
        private const string ForeignFarGuid = "com.renderheim";
        private const string ForeignVcpGuid = "MidnightsFX.ValheimCommunityPatch";
        private const int MinHeightSamples = 16;       // 4x4 terrain zone.
        /// <summary>
        /// Since heights must equal (width+1)², this cap also limits width: 511 gives 262144
        /// samples and passes, while 512 gives 263169 and is rejected.
        /// </summary>
        private const int MaxHeightSamples = 262144;  // 512 x 512.
        /// <summary>
        /// Capture skips meshes over these vertex or first-submesh index counts.
        /// </summary>
        private const int MaxMeshVertices = 131072;
        private const int MaxMeshIndices = 786432;
        // Maps fail closed rather than risking a huge shared snapshot.
        private static ZNet world;
        private static ZoneSystem zoneSystem;
        /// <summary>
        /// budgetBytes is refreshed on every Ready; usedBytes is the sum of ApproxBytes over
        /// Entries.
        /// </summary>
        private static long budgetBytes;
        private static long usedBytes;
        /// <summary>
        /// Monotonic clock stamped into UsedAt, which the budget eviction uses as
        /// least-recently-used order.
        /// </summary>
        private static long touches;
        private static int restores;
        private static int captures;
        private static int misses;
        private static float nextPreviewTick;
        private static float nextLogTick;
        /// <summary>
        /// Only the first restore or capture exception is logged.
        /// </summary>
        private static bool warned;
        // Scratch list to avoid allocation while evicting.
        private static readonly List<ZoneKey> Scratch = new List<ZoneKey>(128);
        /// <summary>
        /// True only when every reflected member was found and the mesh and filter fields have the
        /// expected types.
        /// </summary>
        internal static bool Supported =>
            Heights != null && Width != null && Scale != null && DistantLod != null
            && Biomes != null && RenderMesh != null && MeshFilterField != null
            && CachedBounds != null && CachedSphere != null
            && FindTerrainCompiler != null
            && typeof(Mesh).IsAssignableFrom(RenderMesh.FieldType)
            && typeof(MeshFilter).IsAssignableFrom(MeshFilterField.FieldType);

        private static bool CacheEnabled(OptimizerConfig cfg)
        {
            return cfg != null && cfg.Enabled.Value && cfg.TerrainMeshCache.Value
                && !cfg.ConservativeMode.Value && !Application.isBatchMode
                // Multiple terrain optimizers own different terrain invariants.
                && !Chainloader.PluginInfos.ContainsKey(ForeignTerrainGuid)
                && !Chainloader.PluginInfos.ContainsKey(ForeignFarGuid)
                && !Chainloader.PluginInfos.ContainsKey(ForeignVcpGuid) && Supported;
        }

        private static bool PreviewEnabled(OptimizerConfig cfg)
        {
            return CacheEnabled(cfg) && cfg.TerrainFarPreview.Value
                && !cfg.ConservativeMode.Value;
        }

        /// <summary>
        /// Returns false without touching the cache when the cache is disabled or no world exists.
        /// The budget has a floor of 4 MiB, so a setting of 0 gives 4194304 bytes.
        /// </summary>
        internal static bool Ready(OptimizerConfig cfg)
        {
            if (!CacheEnabled(cfg) || ZNet.instance == null || ZoneSystem.instance == null)
                return false;
            // Stale snapshots are never reusable across a world switch or
            // ZoneSystem re-init.
            if (!ReferenceEquals(world, ZNet.instance) || !ReferenceEquals(zoneSystem, ZoneSystem.instance))
            {
                Clear();
                world = ZNet.instance;
                zoneSystem = ZoneSystem.instance;
            }
            budgetBytes = Math.Max(4, cfg.TerrainCacheMemoryMB.Value) * 1024L * 1024L;
            return true;
        }

        /// <summary>Position key and fingerprint of width, scale, position,
        /// corner biomes and heights.</summary>
        private static bool TryKeyAndSignature(Heightmap heightmap, out ZoneKey key, out ulong signature)
        {
            key = default(ZoneKey);
            signature = 0UL;
            try
            {
                // Distant-LOD instances are never captured or restored.
                if (heightmap == null || (bool)DistantLod.GetValue(heightmap)) return false;
                // IList lets the sample count be checked without knowing the array's concrete
                // type.
                var heights = Heights.GetValue(heightmap) as System.Collections.IList;
                if (heights == null || heights.Count < MinHeightSamples
                    || heights.Count > MaxHeightSamples) return false;
                int width = (int)Width.GetValue(heightmap);
                // Width must be 8..512 and match the sample count; width 64, for example, needs
                // 65*65 = 4225 samples.
                if (width < 8 || width > 512 || heights.Count != (width + 1) * (width + 1))
                    return false;
                var sample = heights as IList<float>;
                if (sample == null) return false;
                float scale = (float)Scale.GetValue(heightmap);
                if (scale <= 0f || !IsFinite(scale)) return false;
                var biomes = Biomes.GetValue(heightmap) as System.Array;
                if (biomes == null || biomes.Length != 4) return false;
                Vector3 pos = heightmap.transform.position;
                if (!IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(pos.z)) return false;
                // Terrain with a terrain compiler (edited terrain) stays vanilla.
                if (FindTerrainCompiler.Invoke(null, new object[] { pos }) != null)
                    return false;
                // Positions are quantized, so small float jitter maps to the same key.
                key = new ZoneKey(pos);

                // Uses the 64-bit FNV offset basis and prime, mixing one 32-bit value per step, so
                // any change in width, scale, position, a biome or a single height gives a
                // different signature.
                unchecked
                {
                    ulong h = 14695981039346656037UL;
                    Mix(ref h, (uint)width);
                    Mix(ref h, (uint)scale.GetHashCode());
                    Mix(ref h, (uint)pos.x.GetHashCode());
                    Mix(ref h, (uint)pos.y.GetHashCode());
                    Mix(ref h, (uint)pos.z.GetHashCode());
                    for (int i = 0; i < 4; i++)
                    {
                        object biome = biomes.GetValue(i);
                        // A null biome or a non-finite height rejects the heightmap; the partial
                        // hash is discarded because false is returned.
                        if (biome == null) return false;
                        Mix(ref h, (uint)biome.GetHashCode());
                    }
                    for (int i = 0; i < sample.Count; i++)
                    {
                        float v = sample[i];
                        if (!IsFinite(v)) return false;
                        Mix(ref h, (uint)v.GetHashCode());
                    }
                    signature = h;
                }
                return true;
            }
            catch { return false; }
        }
        private static bool IsFinite(float f)
        {
            return !float.IsInfinity(f) && !float.IsNaN(f);
        }
        /// <summary>
        /// One FNV-1a step: xor in the value, then multiply by the prime, wrapping in the unchecked
        /// context.
        /// </summary>
        private static void Mix(ref ulong h, uint v) { h = (h ^ v) * 1099511628211UL; }

        /// <summary>Replace a freshly built render mesh with a copy of the cached one.
        /// Returns true only when the swap was made.</summary>
        internal static bool TryRestore(Heightmap heightmap)
        {
            OptimizerConfig cfg = Launch.Settings;
            if (!Ready(cfg)) return false;
            ZoneKey key; ulong signature;
            if (!TryKeyAndSignature(heightmap, out key, out signature)) return false;
            // This cell is live now, so no preview is shown for it.
            LiveZones.Add(key);
            Snapshot s;
            if (!Entries.TryGetValue(key, out s) || s.Signature != signature || s.Mesh == null)
            {
                misses++;
                // A snapshot with a stale signature is evicted, so the next Capture stores the new
                // terrain.
                if (s != null && s.Signature != signature) Remove(key);
                return false;
            }
            try
            {
                var filter = MeshFilterField.GetValue(heightmap) as MeshFilter;
                var oldMesh = RenderMesh.GetValue(heightmap) as Mesh;
                // Everything must still be exactly what vanilla just built.
                // Colour/height changes have new signature.
                if (filter == null || oldMesh == null || !ReferenceEquals(filter.sharedMesh, oldMesh))
                    return false;
                var renderer = filter.GetComponent<Renderer>();
                // Cached materials must be the very same instances in the same slots.
                if (renderer == null || !MaterialsMatch(renderer.sharedMaterials, s.Materials)) return false;
                // Never swap a mesh that a collider also uses.
                var collider = heightmap.GetComponent<MeshCollider>();
                if (collider != null && ReferenceEquals(collider.sharedMesh, oldMesh)) return false;
                // The renderer gets its own copy, so the snapshot's mesh stays owned by the cache
                // and can still feed previews and later restores.
                Mesh cached = UnityEngine.Object.Instantiate(s.Mesh);
                if (cached == null) return false;
                cached.name = "BVO cached terrain render mesh";
                filter.sharedMesh = cached;
                // The heightmap's own field and its cached bounds and bounding sphere are updated
                // too, to match the mesh captured with the snapshot.
                RenderMesh.SetValue(heightmap, cached);
                CachedBounds.SetValue(heightmap, s.Bounds);
                CachedSphere.SetValue(heightmap, s.Sphere);
                // The vanilla mesh is destroyed only after it has been detached from both the
                // filter and the heightmap field.
                UnityEngine.Object.Destroy(oldMesh);
                s.UsedAt = ++touches; restores++;
                // A real terrain instance supersedes any visited preview.
                DestroyPreview(s); return true;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; Launch.LogWarning("Terrain cache restore error; retaining vanilla on subsequent invocations: " + e.GetType().Name); }
                Clear();
                return false;
            }
        }

        /// <summary>
        /// Clones the heightmap's render mesh into the cache when it passes the size and material
        /// checks, then enforces the budget.
        /// </summary>
        internal static void Capture(Heightmap heightmap)
        {
            OptimizerConfig cfg = Launch.Settings;
            if (!Ready(cfg)) return;
            ZoneKey key; ulong signature;
            if (!TryKeyAndSignature(heightmap, out key, out signature)) return;
            LiveZones.Add(key);
            try
            {
                var render = RenderMesh.GetValue(heightmap) as Mesh;
                var filter = MeshFilterField.GetValue(heightmap) as MeshFilter;
                // The filter must show exactly the mesh the heightmap holds, with 3..131072
                // vertices and at most 786432 indices in submesh 0.
                if (render == null || filter == null || !ReferenceEquals(filter.sharedMesh, render)
                    || render.vertexCount < 3 || render.vertexCount > MaxMeshVertices
                    || render.subMeshCount < 1 || render.GetIndexCount(0) > MaxMeshIndices)
                    return;
                var renderer = filter.GetComponent<Renderer>();
                if (renderer == null) return;
                var mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0) return;
                foreach (Material m in mats) if (m == null) return;
                Snapshot existing;
                // An entry with the same signature is only marked as recently used; no second
                // clone is made.
                if (Entries.TryGetValue(key, out existing) && existing.Signature == signature)
                { existing.UsedAt = ++touches; return; }
                Mesh clone = UnityEngine.Object.Instantiate(render);
                if (clone == null) return;
                // The size is estimated from the source mesh, which the clone copies.
                int approx = EstimateMeshBytes(render);
                if (approx > budgetBytes)
                {
                    // A mesh larger than the whole budget is never kept.
                    UnityEngine.Object.Destroy(clone);
                    return;
                }
                // The renderer's current property block is copied and later applied to previews.
                var properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                var s = new Snapshot {
                    Mesh = clone, Materials = mats, Properties = properties, Signature = signature, ApproxBytes = approx,
                    Position = filter.transform.position, Rotation = filter.transform.rotation,
                    Scale = filter.transform.lossyScale, UsedAt = ++touches,
                    Bounds = CachedBounds.GetValue(heightmap),
                    Sphere = CachedSphere.GetValue(heightmap) };
                // Remove first destroys any older snapshot at this key and subtracts its bytes
                // before the new one is counted.
                Remove(key); Entries[key] = s; usedBytes += approx; captures++;
                // The new entry has the newest UsedAt and fits the budget by itself, so older
                // entries are evicted before it.
                EnforceBudget();
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    Launch.LogWarning("Terrain cache capture disabled after exception: " + e.GetType().Name);
                }
                Clear(); // release all cached memory.
            }
        }

        /// <summary>
        /// Example: 4225 vertices and 24576 indices give 4225*64 + 24576*4 = 368704 bytes;
        /// estimates are clamped to int.MaxValue.
        /// </summary>
        private static int EstimateMeshBytes(Mesh mesh)
        {
            long triangles = 0L;
            // Multi-submesh prices the sum of all index buffers even though
            // terrain is expected to be a single submesh.
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
                triangles += mesh.GetIndexCount(sub);
            // About 64 bytes per vertex plus 4 bytes per index.
            long estimate = (long)mesh.vertexCount * 64L + triangles * 4L;
            return (int)Math.Min(int.MaxValue, estimate);
        }

        /// <summary>
        /// Marks the zone live and removes its preview, but the cached mesh is kept for a later
        /// restore.
        /// </summary>
        internal static void BecameLive(Heightmap h)
        {
            if (h == null) return;
            var key = new ZoneKey(h.transform.position);
            LiveZones.Add(key);
            Snapshot s; if (Entries.TryGetValue(key, out s)) DestroyPreview(s);
        }
        /// <summary>
        /// Once a zone is no longer live, Tick may show a preview for it again.
        /// </summary>
        internal static void Destroyed(Heightmap h) { if (h != null) LiveZones.Remove(new ZoneKey(h.transform.position)); }
        /// <summary>
        /// Only the preview object is destroyed; its mesh belongs to the snapshot.
        /// </summary>
        private static void DestroyPreview(Snapshot s)
        {
            if (s.Preview != null) UnityEngine.Object.Destroy(s.Preview);
            s.Preview = null;
        }
        /// <summary>
        /// Destroys the preview and the cached mesh and returns their bytes to the budget; unknown
        /// keys are ignored.
        /// </summary>
        private static void Remove(ZoneKey key)
        {
            Snapshot s;
            if (!Entries.TryGetValue(key, out s)) return;
            DestroyPreview(s);
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            usedBytes -= s.ApproxBytes;
            Entries.Remove(key);
        }
        /// <summary>
        /// Each round scans every entry for the smallest UsedAt and evicts it, until usage fits or
        /// nothing is left.
        /// </summary>
        private static void EnforceBudget()
        {
            while (Entries.Count > 0 && usedBytes > budgetBytes)
            {
                bool found = false; ZoneKey oldest = default(ZoneKey); long best = long.MaxValue;
                foreach (var pair in Entries)
                    if (pair.Value.UsedAt < best) { best = pair.Value.UsedAt; oldest = pair.Key; found = true; }
                if (!found) return;
                Remove(oldest);
            }
        }

        internal static void Tick(OptimizerConfig cfg)
        {
            // If the cache is not ready, all meshes and previews are released.
            if (!Ready(cfg)) { Clear(); return; }
            // The budget may be lowered while cached meshes are held.
            EnforceBudget();
            if (cfg.Diagnostics.Value && Time.unscaledTime >= nextLogTick)
            { nextLogTick = Time.unscaledTime + 30f; Launch.LogDiagnostic("[terrain-cache] " + Diagnostics); }
            if (Time.unscaledTime < nextPreviewTick) return;
            nextPreviewTick = Time.unscaledTime + 0.25f;
            bool want = PreviewEnabled(cfg);
            Camera main = Camera.main;
            // Previews are torn down but the cached meshes are kept.
            if (!want || main == null || Player.m_localPlayer == null)
            {
                foreach (Snapshot s in Entries.Values) DestroyPreview(s);
                return;
            }
            // The near distance is clamped to 128..512 and the far one to near+64..1024; settings
            // of 100 and 150 become 128 and 192.
            float close = Mathf.Clamp(cfg.TerrainFarMinDistance.Value, 128f, 512f);
            float limit = Mathf.Clamp(cfg.TerrainFarMaxDistance.Value, close + 64f, 1024f);
            float closeSq = close * close, limitSq = limit * limit;
            // Preview count is clamped to 4..64.
            int maxMeshes = Mathf.Clamp(cfg.TerrainFarMaxMeshes.Value, 4, 64);
            Vector3 cam = main.transform.position;
            // With the 0.25 s gate, this allows at most four new previews per second.
            int active = 0; bool createdThisTick = false; // at most one new preview per tick.
            foreach (KeyValuePair<ZoneKey, Snapshot> pair in Entries)
            {
                Snapshot s = pair.Value;
                float d = (s.Position - cam).sqrMagnitude;
                // Squared distances avoid a square root; a zone qualifies only if it is not live
                // and lies strictly inside the ring.
                bool shouldPreview = !LiveZones.Contains(pair.Key) && d > closeSq && d < limitSq;
                // Existing previews count toward the cap, and dictionary order decides which
                // entries past the cap lose their preview.
                if (shouldPreview && active < maxMeshes && MaterialsValid(s.Materials))
                {
                    active++;
                    if (s.Preview == null && !createdThisTick)
                    {
                        // The preview gets only a filter and a renderer, with no collider. It
                        // shares the snapshot's mesh, which is why Remove destroys the preview
                        // before the mesh.
                        var go = new GameObject("BVO visited terrain preview (no physics)");
                        go.transform.position = s.Position;
                        go.transform.rotation = s.Rotation;
                        go.transform.localScale = s.Scale;
                        var filter = go.AddComponent<MeshFilter>();
                        filter.sharedMesh = s.Mesh;
                        var renderer = go.AddComponent<MeshRenderer>();
                        renderer.sharedMaterials = s.Materials;
                        renderer.SetPropertyBlock(s.Properties);
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        renderer.receiveShadows = false;
                        s.Preview = go; createdThisTick = true;
                    }
                }
                else DestroyPreview(s);
            }
        }

        /// <summary>
        /// Both arrays must be non-empty with no null slots, be of equal length and hold the same
        /// instances in order.
        /// </summary>
        private static bool MaterialsMatch(Material[] current, Material[] cached)
        {
            if (!MaterialsValid(current) || !MaterialsValid(cached) || current.Length != cached.Length)
                return false;
            for (int i = 0; i < current.Length; i++) if (!ReferenceEquals(current[i], cached[i])) return false;
            return true;
        }
        private static bool MaterialsValid(Material[] materials)
        {
            if (materials == null || materials.Length == 0) return false;
            for (int i = 0; i < materials.Length; i++) if (materials[i] == null) return false;
            return true;
        }

        internal static void Clear()
        {
            Scratch.Clear();
            foreach (ZoneKey key in Entries.Keys) Scratch.Add(key);
            foreach (ZoneKey key in Scratch) Remove(key);
            Scratch.Clear();
            // Resetting world and zoneSystem lets the next Ready adopt the current instances; the
            // hit, miss, capture and touch counters are not reset.
            LiveZones.Clear(); usedBytes = 0; world = null; zoneSystem = null; nextPreviewTick = 0f; nextLogTick = 0f;
        }

        internal static string Diagnostics
        {
            get
            {
                return "terrain-cache entries=" + Entries.Count + " approxMiB=" +
                       (usedBytes / 1048576f).ToString("F1") + " captured=" + captures +
                       " hits=" + restores + " misses=" + misses;
            }
        }

        /// <summary>
        /// Quantizes a position to 1/16 unit per axis: x = 64.03 becomes round(1024.48) = 1024, so
        /// positions within about 1/32 of each other share a key.
        /// </summary>
        private struct ZoneKey : IEquatable<ZoneKey>
        {
            internal readonly int X, Y, Z;
            internal ZoneKey(Vector3 p)
            {
                X = Mathf.RoundToInt(p.x * 16f);
                Y = Mathf.RoundToInt(p.y * 16f);
                Z = Mathf.RoundToInt(p.z * 16f);
            }
            public bool Equals(ZoneKey o) { return X == o.X && Y == o.Y && Z == o.Z; }
            public override bool Equals(object o) { return o is ZoneKey && Equals((ZoneKey)o); }
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = X;
                    h = h * 397 ^ Y;
                    h = h * 397 ^ Z;
                    return h;
                }
            }
        }
        /// <summary>
        /// A class rather than a struct, so UsedAt and Preview changes made through TryGetValue
        /// update the stored entry.
        /// </summary>
        private sealed class Snapshot
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal MaterialPropertyBlock Properties;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal ulong Signature;
            internal int ApproxBytes;
            internal long UsedAt;
            internal object Bounds, Sphere; // Bounds/BoundingSphere opaque caching
            internal GameObject Preview;
        }
    }
}
