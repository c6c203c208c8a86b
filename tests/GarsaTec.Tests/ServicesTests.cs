/*
 * Checks the plug-in's services through settings in the Safe Advanced Optimizations section.
 * Covered are the render-mesh skip on a headless start, the terrain mesh cache and its
 * visited-zone preview, GPU instancing for allow-listed materials, the grass distance ceiling and
 * the camera decoration layer cap. The tests also check that the services step aside when a
 * provider mod is loaded. Most tests run frames so the services' periodic work happens, then read
 * back game fields, Unity properties or the services' diagnostic strings. Each service that
 * changes a value is checked to put that value back when its toggle goes off.
 */
using System.Linq;
using BepInEx.Bootstrap;
using RalsaLia;
using RalsaLia.Compatibility;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>The headless start, the terrain cache and the render services.</summary>
    public class ServicesTests : PluginHost
    {
        /// <summary>
        /// A section header that each test puts before its own settings.
        /// </summary>
        private const string Section = "[7 Safe Advanced Optimizations]\n";

        /// <summary>
        /// The GameObject stays inactive while the Heightmap is added, so m_width is set before
        /// Awake runs on SetActive(true).
        /// </summary>
        private static Heightmap Zone(float x, int width = 32)
        {
            var go = new GameObject("Heightmap");
            go.transform.position = new Vector3(x, 0f, 0f);
            go.SetActive(false);
            var heightmap = go.AddComponent<Heightmap>();
            heightmap.m_width = width;
            go.SetActive(true);
            return heightmap;
        }

        [Fact]
        public void AHeadlessServerSkipsTheRenderMeshAndStartsNothingElse()
        {
            // Passing true for batchMode makes the start headless.
            Start(true, Section + "Dedicated Skip Heightmap Render Mesh = true");
            var heightmap = Spawned<Heightmap>();
            heightmap.RebuildRenderMesh();
            Assert.Equal(0, heightmap.m_renderMeshBuilds);
            // Only one patch is active on this start: the render-mesh skip.
            Assert.Equal("patches active=1/1, delegated=0, disabled=0, permanently-blocked=0, effective-covered=1/1", Plugin.BuildDiagnosticPatchReport().Split('\n')[0]);
            Assert.False(Patched(typeof(ItemStand), "UpdateVisual"));
            Assert.False(DiagnosticConsole.Registered);

            // With dedicated off the same call builds the mesh, so the skip depends on the flag at
            // the time of the call.
            ZNet.instance.m_isDedicated = false;
            heightmap.RebuildRenderMesh();
            Assert.Equal(1, heightmap.m_renderMeshBuilds);
        }

        [Fact]
        public void ARevisitedUnchangedZoneGetsItsCachedMeshAndAChangedOneRebuilds()
        {
            Start(false, ConservativeOff, Section + "Terrain Mesh Cache (Experimental) = true");
            var first = Zone(0f);
            first.RebuildRenderMesh();
            // The first visit finds nothing in the cache, captures the built mesh and counts one
            // miss.
            Assert.Equal("terrain-cache entries=1 approxMiB=0.1 captured=1 hits=0 misses=1", TerrainMeshCacheService.Diagnostics);
            Object.Destroy(first.gameObject);

            // A new zone at the same position with nothing changed is served from the cache. It
            // builds nothing, counts one hit, and its filter shares the named cached mesh.
            var again = Zone(0f);
            var emptyMesh = again.m_renderMesh;
            again.RebuildRenderMesh();
            Assert.Equal(0, again.m_renderMeshBuilds);
            Assert.Equal("BVO cached terrain render mesh", again.m_meshFilter.sharedMesh.name);
            Assert.Same(again.m_renderMesh, again.m_meshFilter.sharedMesh);
            Assert.Equal(1089, again.m_renderMesh.vertexCount);
            // The zone's own empty mesh is destroyed once the cached mesh replaces it.
            Assert.True(emptyMesh == null);
            Assert.Equal(32f, again.m_boundingSphere.radius);
            Assert.EndsWith("hits=1 misses=1", TerrainMeshCacheService.Diagnostics);

            // An edited height makes the zone rebuild instead of using the cache.
            again.SetHeight(3, 4, 2f);
            again.RebuildRenderMesh();
            Assert.Equal(1, again.m_renderMeshBuilds);

            // A zone under a TerrainComp is not captured, so the entry count stays at 1.
            new GameObject("edited").AddComponent<TerrainComp>().transform.position = new Vector3(500f, 0f, 0f);
            Zone(500f).RebuildRenderMesh();
            Assert.StartsWith("terrain-cache entries=1 ", TerrainMeshCacheService.Diagnostics);
        }

        [Fact]
        public void TheCacheKeepsItsBudgetAndPreviewsAVisitedZoneInTheRingUntilItLoads()
        {
            // The budget is 4 MiB, and the three 128-wide zones are far apart.
            Start(false, ConservativeOff, Section + "Terrain Mesh Cache (Experimental) = true\nTerrain Cache Maximum MiB = 4\nFar Terrain Preview (Visited Zones Only) = true");
            foreach (var x in new[] { 200f, 2000f, 4000f })
            {
                var zone = Zone(x, 128);
                zone.RebuildRenderMesh();
                Object.Destroy(zone.gameObject);
            }
            // Three zones are captured, but only two entries, about 2.8 MiB, remain under the 4
            // MiB budget. The later rebuild shows the zone at 200 was the one dropped, while the
            // zone at 4000 was kept.
            Assert.StartsWith("terrain-cache entries=2 approxMiB=2.8 ", TerrainMeshCacheService.Diagnostics);

            var evicted = Zone(200f, 128);
            evicted.RebuildRenderMesh();
            Assert.Equal(1, evicted.m_renderMeshBuilds);
            Object.Destroy(evicted.gameObject);
            var kept = Zone(4000f, 128);
            kept.RebuildRenderMesh();
            Assert.Equal(0, kept.m_renderMeshBuilds);
            Object.Destroy(kept.gameObject);

            // After 30 frames a preview renderer stands at the position of zone 200, casting and
            // receiving no shadows.
            StandInHost.RunFrames(30);
            var preview = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.gameObject.name == "BVO visited terrain preview (no physics)");
            Assert.Equal(new Vector3(200f, 0f, 0f), preview.transform.position);
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, preview.shadowCastingMode);
            Assert.False(preview.receiveShadows);

            // Loading the real zone at 200 removes the preview.
            Zone(200f, 128);
            Assert.True(preview == null);
        }

        [Fact]
        public void InstancingIsTurnedOnForAllowListedMaterialsAndPutBackWhenOff()
        {
            // Prefab IDs P and Q and material names M and W are on the allow list.
            Start(false, ConservativeOff, Section + "GPU Instancing Allowlist = true\nGPU Instancing Prefab IDs = P;Q\nGPU Instancing Material Names = M;W");
            var prefab = new GameObject("P");
            var material = new Material(new Shader("Custom/Piece")) { name = "M" };
            var water = new Material(new Shader("Custom/Water")) { name = "W" };
            // This material has the same name and shader as material but a render queue of 3000.
            // It stays off, as does the water material despite its allowed name.
            var transparent = new Material(new Shader("Custom/Piece")) { name = "M", renderQueue = 3000 };
            prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material, water, transparent };
            var other = new GameObject("Q");
            var swapped = new Material(new Shader("Custom/Piece")) { name = "M" };
            other.AddComponent<MeshRenderer>().sharedMaterials = new[] { swapped };
            ZNetScene.instance.m_prefabs.AddRange(new[] { prefab, other });

            StandInHost.RunFrames(5);
            Assert.True(material.enableInstancing);
            Assert.True(swapped.enableInstancing);
            Assert.False(water.enableInstancing);
            Assert.False(transparent.enableInstancing);
            // Two materials were turned on, and both are tracked.
            Assert.Contains("trackedMaterials=2", GpuInstancingService.BuildOwnershipReport());

            // Changing the shader of a tracked material makes its state foreign. Turning the
            // service off then restores material but leaves swapped on, and counts one skipped
            // restore.
            swapped.shader = new Shader("Custom/Other");
            Launch.Settings.GpuInstancing.Value = false;
            StandInHost.RunFrames(1);
            Assert.False(material.enableInstancing);
            Assert.True(swapped.enableInstancing);
            Assert.Contains("restoreSkippedForeignState=1", GpuInstancingService.BuildOwnershipReport());

            Launch.Settings.GpuInstancing.Value = true;
            StandInHost.RunFrames(5);
            Assert.True(material.enableInstancing);
            // Narrowing the name list to W turns M back off. Putting M back turns it on again
            // within 700 frames.
            Launch.Settings.GpuInstancingMaterials.Value = "W";
            StandInHost.RunFrames(1);
            Assert.False(material.enableInstancing);
            Launch.Settings.GpuInstancingMaterials.Value = "M";
            StandInHost.RunFrames(700);
            Assert.True(material.enableInstancing);
            // Destroying the ZNetScene restores the tracked material.
            Object.Destroy(ZNetScene.instance.gameObject);
            StandInHost.RunFrames(1);
            Assert.False(material.enableInstancing);
        }

        [Fact]
        public void GrassDistanceIsLoweredLeftToAnotherWriterAndPutBack()
        {
            Start(false, ConservativeOff, Section + "Grass Distance Ceiling = true");
            var clutter = Spawned<ClutterSystem>();
            clutter.m_distance = 60f;
            // Seventy frames give the service time to lower the distance from 60 to 32. Turning
            // the service off puts 60 back.
            StandInHost.RunFrames(70);
            Assert.Equal(32f, clutter.m_distance);
            Launch.Settings.GrassDistanceCeiling.Value = false;
            StandInHost.RunFrames(1);
            Assert.Equal(60f, clutter.m_distance);

            Launch.Settings.GrassDistanceCeiling.Value = true;
            StandInHost.RunFrames(70);
            // Another writer sets 50 while the service is on. The service leaves that value alone,
            // and turning the service off does not overwrite it.
            clutter.m_distance = 50f;
            StandInHost.RunFrames(70);
            Assert.Equal(50f, clutter.m_distance);
            Launch.Settings.GrassDistanceCeiling.Value = false;
            StandInHost.RunFrames(1);
            Assert.Equal(50f, clutter.m_distance);
        }

        [Fact]
        public void TheDecorationLayerDistanceIsCappedAndAMissingLayerWritesNothing()
        {
            Start(false, ConservativeOff, Section + "Camera Decoration Layer Cull = true");
            var camera = Camera.main;
            int layer = LayerMask.NameToLayer("Default_small");
            var distances = camera.layerCullDistances;
            distances[layer] = 150f;
            camera.layerCullDistances = distances;
            StandInHost.RunFrames(70);
            // The layer distance of 150 is capped to 120, and 150 is restored when the toggle goes
            // off.
            Assert.Equal(120f, camera.layerCullDistances[layer]);
            Launch.Settings.CameraDecorationCull.Value = false;
            StandInHost.RunFrames(1);
            Assert.Equal(150f, camera.layerCullDistances[layer]);

            // A layer name that does not exist writes nothing. The Default_small entry stays 150
            // and every other entry stays 0.
            Launch.Settings.CameraDecorationLayer.Value = "NoSuchLayer";
            Launch.Settings.CameraDecorationCull.Value = true;
            StandInHost.RunFrames(70);
            Assert.Equal(150f, camera.layerCullDistances[layer]);
            Assert.Equal(0, camera.layerCullDistances.Count(d => d != 0f && d != 150f));
        }

        [Fact]
        public void TheServicesStepAsideForAProviderMod()
        {
            Start(false, ConservativeOff, Section + "Grass Distance Ceiling = true\nCamera Decoration Layer Cull = true");
            // A PluginInfo registered under the FarLands GUID makes both services leave their
            // values alone. The entry is removed at the end of the test.
            Chainloader.PluginInfos[ModCompatibility.FarLandsGuid] = new BepInEx.PluginInfo();
            var clutter = Spawned<ClutterSystem>();
            clutter.m_distance = 60f;
            StandInHost.RunFrames(70);
            Assert.Equal(60f, clutter.m_distance);
            Assert.Equal(0f, Camera.main.layerCullDistances[LayerMask.NameToLayer("Default_small")]);
            Chainloader.PluginInfos.Remove(ModCompatibility.FarLandsGuid);
        }
    }
}
