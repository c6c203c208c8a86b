using System;
using System.Collections.Generic;
using RalsaLia;
using RalsaLia.Core;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Queries and allocations, each compared with the game stand-in's own answer.</summary>
    public class QueryTests : PluginHost
    {
        /// <summary>
        /// Creates a new GameObject named after T at (x, 0, z) and adds a T to it.
        /// </summary>
        private static T At<T>(float x, float z = 0f) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = new Vector3(x, 0f, z);
            return go.AddComponent<T>();
        }

        /// <summary>Runs the query with the gate on, then with its toggle off (the game's own answer).</summary>
        private static (T patched, T game) Both<T>(BepInEx.Configuration.ConfigEntry<bool> toggle, Func<T> query)
        {
            // Whatever value the toggle held before, it is on when this method returns.
            var patched = query();
            toggle.Value = false;
            StandInHost.RunFrames(1);
            var game = query();
            toggle.Value = true;
            StandInHost.RunFrames(1);
            return (patched, game);
        }

        [Fact]
        public void PieceRadiusQueriesGiveTheGamesPiecesWithoutItsLoop()
        {
            Start(false, Diagnostics);
            var near = At<Piece>(5f);
            At<Piece>(15f);
            At<Piece>(10f);
            var ghost = At<Piece>(3f);
            // The ghost layer keeps this piece out of both answers.
            ghost.gameObject.layer = LayerMask.NameToLayer("ghost");
            var comfort = new GameObject("bed");
            comfort.transform.position = new Vector3(2f, 0f, 0f);
            // The GameObject stays inactive while the Piece is added. This way m_comfort is set
            // before the component's Awake and OnEnable run on SetActive(true).
            comfort.SetActive(false);
            var bed = comfort.AddComponent<Piece>();
            bed.m_comfort = 1;
            comfort.SetActive(true);
            int gameRuns = Piece.s_radiusQueries;
            long replaced = RuntimeStats.PieceQueryReplacements;

            // Each Both call runs the game loop once, with the toggle off. So s_radiusQueries
            // rises by 2, and the replacement counter rises by 2 from the toggle-on runs.
            var all = Both(Launch.Settings.PieceSquaredDistanceQueries, () => { var l = new List<Piece>(); Piece.GetAllPiecesInRadius(Vector3.zero, 10f, l); return l; });
            var comfortable = Both(Launch.Settings.PieceSquaredDistanceQueries, () => { var l = new List<Piece>(); Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f, l); return l; });
            Assert.Equal(all.game, all.patched);
            Assert.Contains(near, all.patched);
            Assert.DoesNotContain(ghost, all.patched);
            Assert.Equal(new[] { bed }, comfortable.patched);
            Assert.Equal(comfortable.game, comfortable.patched);
            Assert.Equal(gameRuns + 2, Piece.s_radiusQueries);
            Assert.Equal(replaced + 2, RuntimeStats.PieceQueryReplacements);

            // A NaN radius and a negative radius both add nothing to the list.
            var none = new List<Piece>();
            Piece.GetAllPiecesInRadius(Vector3.zero, float.NaN, none);
            Piece.GetAllPiecesInRadius(Vector3.zero, -1f, none);
            Assert.Empty(none);
        }

        [Fact]
        public void StationRangeQueriesGiveTheGamesResultsOrderAndTies()
        {
            Start(false, Diagnostics);
            // The first forge stands at (3, 0, 4) and the tie at (5, 0, 0), both 5 from the
            // origin. Both answers return the forge created first.
            var first = At<CraftingStation>(3f, 4f);
            first.m_name = "forge";
            var tie = At<CraftingStation>(5f);
            tie.m_name = "forge";
            var far = At<CraftingStation>(0f, 30f);
            far.m_name = "forge";
            var bench = At<CraftingStation>(1f);
            bench.m_name = "bench";
            int gameRuns = CraftingStation.s_rangeQueries;
            long replaced = RuntimeStats.CraftingQueryReplacements;
            var toggle = Launch.Settings.CraftingStationSquaredDistanceQueries;
            var point = new Vector3(0f, 50f, 0f);

            var closest = Both(toggle, () => CraftingStation.FindClosestStationInRange("forge", Vector3.zero, 10f));
            Assert.Same(first, closest.patched);
            Assert.Same(closest.game, closest.patched);
            // Within 40 the three forges are found, including the one 30 away. The bench has a
            // different name and is not.
            var found = Both(toggle, () => { var l = new List<CraftingStation>(); CraftingStation.FindStationsInRange("forge", Vector3.zero, 40f, l); return l; });
            Assert.Equal(found.game, found.patched);
            Assert.Equal(3, found.patched.Count);
            var build = Both(toggle, () => CraftingStation.HaveBuildStationInRange("forge", point));
            Assert.Same(first, build.patched);
            Assert.Same(build.game, build.patched);
            // A name that no station has gives null.
            Assert.Null(CraftingStation.HaveBuildStationInRange("kiln", point));

            var player = Player.m_localPlayer;
            player.transform.position = new Vector3(1f, 0f, 1f);
            // The known list is cleared inside the query, so each run starts from the same empty
            // state.
            var known = Both(toggle, () => { player.m_knownStations.Clear(); CraftingStation.UpdateKnownStationsInRange(player); return new List<CraftingStation>(player.m_knownStations); });
            Assert.Equal(known.game, known.patched);
            Assert.Contains(bench, known.patched);
            Assert.DoesNotContain(tie, known.patched);
            // Four Both calls give four game runs. The replacement counter rises by 5: four from
            // the toggle-on runs and one from the kiln call.
            Assert.Equal(gameRuns + 4, CraftingStation.s_rangeQueries);
            Assert.Equal(replaced + 5, RuntimeStats.CraftingQueryReplacements);
        }

        [Fact]
        public void ExtensionRangeIsAnsweredBySquaredDistance()
        {
            Start(false, Diagnostics);
            // The two extensions are 5 apart. A range of 5.1 finds the other one and a range of
            // exactly 5 does not, so the boundary is exclusive in both answers.
            var a = At<StationExtension>(100f);
            At<StationExtension>(105f);
            long replaced = RuntimeStats.StationExtensionQueryReplacements;
            var toggle = Launch.Settings.StationExtensionSquaredDistanceQuery;
            var inside = Both(toggle, () => a.OtherExtensionInRange(5.1f));
            var edge = Both(toggle, () => a.OtherExtensionInRange(5f));
            Assert.True(inside.patched);
            Assert.Equal(inside.game, inside.patched);
            Assert.False(edge.patched);
            Assert.Equal(edge.game, edge.patched);
            // The game's own check ran only in the two toggle-off runs.
            Assert.Equal(2, a.m_rangeQueries);
            Assert.Equal(replaced + 2, RuntimeStats.StationExtensionQueryReplacements);
        }

        [Fact]
        public void AutoStackReusesOneResultArrayOfExactlyTheHitCount()
        {
            Start(false, Diagnostics);
            // The setting is forced on, and a frame is run so the gate reads it before the drops
            // exist.
            Launch.Settings.GroundLootNonAlloc.Value = true;
            StandInHost.RunFrames(1);
            var drops = new List<ItemDrop>();
            // The drops form three groups: x 0 and 1, x 40 and 41, and x 60 to 62.
            foreach (var (x, item) in new[] { (0f, "Wood"), (1f, "Stone"), (40f, "Stone"), (41f, "Wood"), (60f, "Wood"), (61f, "Stone"), (62f, "Wood") })
            {
                var drop = At<ItemDrop>(x);
                // Each drop gets layer 12 and a collider so that the stack query can hit it.
                drop.gameObject.layer = 12;
                drop.gameObject.AddComponent<Collider>();
                drop.m_itemName = item;
                drops.Add(drop);
            }
            long reused = RuntimeStats.GroundLootQueriesReused;

            drops[0].AutoStackItems();
            var firstQuery = drops[0].m_lastQuery;
            // The drop at 40 also hits two colliders, so the same two-slot array is handed back.
            drops[2].AutoStackItems();
            Assert.Equal(2, firstQuery.Length);
            Assert.Same(firstQuery, drops[2].m_lastQuery);
            drops[4].AutoStackItems();
            // At 60 three drops are hit. The Wood at 60 takes in the Wood at 62 to make a stack of
            // 2. The drop at 62 is destroyed, which Unity's null comparison shows.
            Assert.Equal(3, drops[4].m_lastQuery.Length);
            Assert.Equal(2, drops[4].m_stack);
            Assert.True(drops[6] == null);
            // There are three reused queries, one for each AutoStackItems call.
            Assert.Equal(reused + 3, RuntimeStats.GroundLootQueriesReused);

            Launch.Settings.GroundLootNonAlloc.Value = false;
            StandInHost.RunFrames(1);
            drops[0].AutoStackItems();
            // With the toggle off a fresh array is made, still sized to the two hits.
            Assert.NotSame(firstQuery, drops[0].m_lastQuery);
            Assert.Equal(2, drops[0].m_lastQuery.Length);
        }

        [Fact]
        public void ChebyshevDistanceGivesTheGamesValueWithoutItsBody()
        {
            Start();
            var a = new Vector3(1f, 2f, 3f);
            // The coordinate differences are 3, 7 and 2. The largest, 7, is the expected distance.
            var b = new Vector3(4f, -5f, 5f);
            int gameRuns = Utils.s_chebyshevRuns;
            var distance = Both(Launch.Settings.ChebyshevNoAlloc, () => Utils.ChebyshevDistance(a, b));
            Assert.Equal(7f, distance.patched);
            Assert.Equal(distance.game, distance.patched);
            // The game body ran once, in the toggle-off run.
            Assert.Equal(gameRuns + 1, Utils.s_chebyshevRuns);
        }

        [Fact]
        public void TheSkyMaskIsReusedWhileThePlayerStandsStillUntilSomethingNearbyChanges()
        {
            Start(false, Diagnostics, ConservativeOff);
            var env = Spawned<EnvMan>();
            var player = Player.m_localPlayer;
            long reused = RuntimeStats.SkyAlphaReused;
            // The second call finds nothing changed and reuses the mask, giving one update and one
            // reuse.
            env.UpdateSkyAlpha();
            env.UpdateSkyAlpha();
            Assert.Equal(1, env.m_skyAlphaUpdates);
            Assert.Equal(reused + 1, RuntimeStats.SkyAlphaReused);

            var roof = new GameObject("roof");
            // A piece placed above the player counts as a nearby change. The recomputed mask is 0.
            roof.transform.position = new Vector3(0.5f, 3f, 0f);
            roof.AddComponent<Piece>();
            env.UpdateSkyAlpha();
            Assert.Equal(2, env.m_skyAlphaUpdates);
            Assert.Equal(0f, env.m_skyAlpha);

            // Each of these forces a fresh computation and takes the count from 2 to 6: opening a
            // door, a small move, entering teleport and leaving teleport.
            Spawned<Door>().Interact(player, false, false);
            env.UpdateSkyAlpha();
            player.transform.position = new Vector3(0.3f, 0f, 0f);
            env.UpdateSkyAlpha();
            player.m_teleporting = true;
            env.UpdateSkyAlpha();
            player.m_teleporting = false;
            env.UpdateSkyAlpha();
            Assert.Equal(6, env.m_skyAlphaUpdates);

            // This call is reused. After 151 frames the next call recomputes even though nothing
            // moved.
            env.UpdateSkyAlpha();
            StandInHost.RunFrames(151);
            env.UpdateSkyAlpha();
            Assert.Equal(7, env.m_skyAlphaUpdates);
            // A piece 100 away does not count as nearby, so the count stays at 7.
            At<Piece>(100f);
            env.UpdateSkyAlpha();
            Assert.Equal(7, env.m_skyAlphaUpdates);
        }
    }
}
