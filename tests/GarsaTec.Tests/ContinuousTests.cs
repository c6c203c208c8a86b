/*
 * Checks how the plugin throttles continuous visual and audio work. Each test runs host frames,
 * then reads counters on game objects and in RuntimeStats. Most tests compare how often an
 * object's own update ran with how many frames passed, and check that each frame that did not run
 * shows up as a skip. Several also check that skipped time is handed on in the next delta. Frames
 * drives objects the game would update from its own updater, while other tests rely on host frames
 * alone.
 */
using System.Linq;
using RalsaLia;
using RalsaLia.Core;
using UnityEngine;
using Xunit;

namespace GarsaTec.Tests
{
    /// <summary>Continuous presentation: lights, smoke, windmill, cart, fades, sound, lines.</summary>
    public class ContinuousTests : PluginHost
    {
        /// <summary>Runs frames and, in each, calls what the game's updater calls with that frame's time.</summary>
        private static void Frames(int count, System.Action<float> call)
        {
            // Each pass advances the host exactly one frame before the call, so the delta passed
            // in is the one that frame produced. At about 16.67 ms a frame, 60 passes make about
            // one second of game time.
            for (int i = 0; i < count; i++)
            {
                StandInHost.RunFrames(1);
                call(Time.deltaTime);
            }
        }

        [Fact]
        public void DistantFlickerRunsAtItsTierRateWithTheSkippedTimeAdded()
        {
            Start(false, Diagnostics, ConservativeOff);
            var flicker = Spawned<LightFlicker>();
            flicker.m_light = flicker.gameObject.AddComponent<Light>();
            // At fifty units the flicker is in a distant tier; later it is moved to 30 units,
            // where it must run every frame.
            flicker.transform.position = new Vector3(50f, 0f, 0f);
            long skips = RuntimeStats.LightFlickerSkips;
            Frames(60, dt => flicker.CustomUpdate(dt, Time.time));

            // Over 60 frames the flicker runs about ten times, roughly once every six frames
            // rather than every frame.
            Assert.InRange(flicker.m_updates, 8, 12);
            // Every frame that does not run must be counted as a skip: with 10 runs the counter
            // rises by exactly 50.
            Assert.Equal(60 - flicker.m_updates, RuntimeStats.LightFlickerSkips - skips);
            // The last run's delta includes the skipped frames: six frames of about 0.0167 s give
            // about 0.1 s.
            Assert.InRange(flicker.m_lastDeltaTime, 0.09f, 0.13f);
            // Accumulated time stays close to the full second that passed, so skipping loses no
            // time; the small shortfall allowed is the time since the last run.
            Assert.InRange(flicker.m_time, 0.87f, 1.001f);

            int flickerRuns = flicker.m_updates;
            // A positive time to live makes the flicker run every frame even at this distance: ten
            // frames add exactly ten runs.
            flicker.m_ttl = 2f;
            Frames(10, dt => flicker.CustomUpdate(dt, Time.time));
            Assert.Equal(flickerRuns + 10, flicker.m_updates);
            flicker.m_ttl = 0f;
            flicker.transform.position = new Vector3(30f, 0f, 0f);
            // Counting starts only after 40 frames at the new distance, and each of the next 30
            // frames must then run once.
            Frames(40, dt => flicker.CustomUpdate(dt, Time.time));
            flickerRuns = flicker.m_updates;
            Frames(30, dt => flicker.CustomUpdate(dt, Time.time));
            Assert.Equal(flickerRuns + 30, flicker.m_updates);
        }

        [Fact]
        public void TheCentralSchedulerFadesAFarLightOutAndHandsLightsBackWhenTurnedOff()
        {
            Start(false, Diagnostics, ConservativeOff);
            long checks = RuntimeStats.LightLodDecisionChecks;
            var go = new GameObject("far light");
            go.transform.position = new Vector3(100f, 0f, 0f);
            var light = go.AddComponent<Light>();
            light.shadows = LightShadows.Soft;
            var lod = go.AddComponent<LightLod>();
            lod.m_lightDistance = 30f;
            lod.m_shadowLod = true;
            // Toggling the object raises OnEnable. The checks below show that the game's enable
            // count stayed at zero and no game coroutine started, so the light is left to the
            // plugin's scheduler.
            go.SetActive(false);
            go.SetActive(true);
            Assert.Equal(0, lod.m_enables);
            Assert.Empty(lod.RunningCoroutines);

            StandInHost.RunFrames(30);
            // Thirty frames in, the light sits 100 units out, beyond its 30-unit distance, and is
            // part way through fading: its range is about 5, half the 10 it has once handed back.
            Assert.InRange(light.range, 4.5f, 5.5f);
            Assert.True(light.enabled);
            // After 62 frames in all the fade is over: the light is off and its shadows are
            // cleared too.
            StandInHost.RunFrames(32);
            Assert.False(light.enabled);
            Assert.Equal(LightShadows.None, light.shadows);
            Assert.True(RuntimeStats.LightLodDecisionChecks > checks);

            // Turning conservative mode on hands lights back to the game: within one frame the
            // game's UpdateLoop coroutine runs again for this light.
            Launch.Settings.ConservativeMode.Value = true;
            StandInHost.RunFrames(1);
            Assert.Equal(new[] { "UpdateLoop" }, lod.RunningCoroutines.ToArray());
            go.transform.position = new Vector3(10f, 0f, 0f);
            // Once the light is moved within range, it is re-enabled with full range and the soft
            // shadows that had been removed.
            StandInHost.RunFrames(70);
            Assert.True(light.enabled);
            Assert.Equal(10f, light.range);
            Assert.Equal(LightShadows.Soft, light.shadows);
        }

        [Fact]
        public void SmokeStartsWithSmallBuffersThatGrowAndMovesWithoutTheGamesLoop()
        {
            Start(false, Diagnostics, ConservativeOff);
            var renderer = Spawned<SmokeRenderer>();
            renderer._particleSystemPrefab = new GameObject("smoke particles").AddComponent<ParticleSystem>();
            long avoided = RuntimeStats.SmokeParticleSlotsAvoided, grows = RuntimeStats.SmokeChunkBufferGrows, moves = RuntimeStats.SmokeMoveAllocationsAvoided, skips = RuntimeStats.SmokeRendererSkips;
            var smokes = Enumerable.Range(0, 10).Select(i => new GameObject("smoke").AddComponent<Smoke>()).ToArray();
            // All ten smokes sit at the origin, so they share one chunk, whose particle buffer is
            // created at 8 slots; the counter credits 92 slots not allocated for that chunk.
            foreach (var smoke in smokes) renderer.AddSmokeToChunk(renderer.PositionToChunk(smoke.transform.position), smoke);
            var chunk = renderer.PositionToChunk(Vector3.zero);
            Assert.Equal(8, renderer.m_chunkedParticles[chunk].Length);
            Assert.Equal(avoided + 92, RuntimeStats.SmokeParticleSlotsAvoided);

            // Over sixty frames the smoke moves without the game's LateUpdate ever running. The
            // buffer grows once, from 8 to 16, to hold all ten particles, and the renderer skips
            // 48 to 52 frames, doing its work on about ten.
            StandInHost.RunFrames(60);
            Assert.Equal(0, renderer.m_lateUpdates);
            Assert.Equal(16, renderer.m_chunkedParticles[chunk].Length);
            Assert.Equal(10, renderer.m_chunkedParticleSystems[chunk].particleCount);
            Assert.Equal(grows + 1, RuntimeStats.SmokeChunkBufferGrows);
            Assert.InRange(RuntimeStats.SmokeRendererSkips - skips, 48, 52);

            // Moving one smoke 100 units away must shift it to another chunk within ten frames.
            // The old chunk keeps 9, the new chunk gets 1 in a fresh 8-slot buffer, and the move
            // counts as one avoided allocation.
            smokes[0].transform.position = new Vector3(100f, 0f, 0f);
            StandInHost.RunFrames(10);
            Assert.Equal(renderer.PositionToChunk(smokes[0].transform.position), smokes[0].RenderChunk);
            Assert.Equal(9, renderer.m_chunkedSmoke[chunk].Count);
            Assert.Equal(9, renderer.m_chunkedParticleSystems[chunk].particleCount);
            Assert.Equal(1, renderer.m_chunkedParticleSystems[smokes[0].RenderChunk].particleCount);
            Assert.Equal(8, renderer.m_chunkedParticles[smokes[0].RenderChunk].Length);
            Assert.Equal(moves + 1, RuntimeStats.SmokeMoveAllocationsAvoided);
        }

        [Fact]
        public void AudioIsUpdatedAtItsRateWithTheSkippedTimeCarriedAndSiegeCartsStayTheGames()
        {
            Start(false, Diagnostics, ConservativeOff);
            var windmill = Spawned<Windmill>();
            var cart = Spawned<Vagon>();
            // A cart on the same object as a Catapult is a siege cart, and its audio must run on
            // every call.
            var catapult = new GameObject("catapult");
            catapult.AddComponent<Catapult>();
            var siege = catapult.AddComponent<Vagon>();
            long skips = RuntimeStats.WindmillAudioSkips;
            Frames(60, dt => { windmill.UpdateAudio(dt); cart.UpdateAudio(dt); siege.UpdateAudio(dt); });

            // Windmill and ordinary cart audio run about once every six frames, and every windmill
            // call that does not run is counted. The windmill's last delta carries roughly 0.1 s
            // of skipped time.
            Assert.InRange(windmill.m_audioUpdates, 8, 12);
            Assert.Equal(60 - windmill.m_audioUpdates, RuntimeStats.WindmillAudioSkips - skips);
            Assert.InRange(windmill.m_lastDt, 0.09f, 0.13f);
            Assert.InRange(cart.m_audioUpdates, 8, 12);
            Assert.Equal(60, siege.m_audioUpdates);

            // Nothing calls the audio during these 120 frames. The next call still runs at once
            // and receives only its own 0.016 s, so frames without calls add no carried time.
            StandInHost.RunFrames(120);
            windmill.UpdateAudio(0.016f);
            Assert.Equal(0.016f, windmill.m_lastDt);
        }

        [Fact]
        public void ADetachedCartWithAHiddenTetherRunsItsLateUpdateOnceASecond()
        {
            Start(false, Diagnostics, ConservativeOff);
            var cart = Spawned<Vagon>();
            cart.m_lineRenderer = cart.gameObject.AddComponent<LineRenderer>();
            cart.m_lineRenderer.enabled = false;
            // With a hidden tether and no attachment, 120 frames give only two or three LateUpdate
            // runs, about one a second.
            StandInHost.RunFrames(120);
            Assert.InRange(cart.m_lateUpdates, 2, 3);

            // Attaching the cart to a joint makes LateUpdate run every frame again, two or three
            // plus 60, and shows the tether line.
            cart.m_attachJoin = new GameObject("player hand").AddComponent<Cloth>();
            StandInHost.RunFrames(60);
            Assert.InRange(cart.m_lateUpdates, 61, 63);
            Assert.True(cart.m_lineRenderer.enabled);
        }

        [Fact]
        public void SettledFadesAreSkippedUntilTheyChangeOrTheSafetyRefreshIsDue()
        {
            Start(false, Diagnostics);
            var fade = Spawned<EffectFade>();
            fade.m_intensity = 1f;
            var fader = Spawned<MaterialFader>();
            // A fade at full intensity and a fader that has not started count as settled: in 60
            // frames each updates only once.
            StandInHost.RunFrames(60);
            Assert.Equal(1, fade.m_updates);
            Assert.Equal(1, fader.m_updates);

            // Changing the intensity and starting the fader with one property makes both run every
            // frame. Over 31 frames each goes from 1 to 32 updates, and the fade's intensity ends
            // back at 1.
            fade.m_intensity = 0.5f;
            fader.m_started = true;
            fader.m_fadeProperties.Add(new MaterialFader.FadeProperty());
            StandInHost.RunFrames(31);
            Assert.Equal(32, fade.m_updates);
            Assert.Equal(1f, fade.m_intensity);
            Assert.Equal(32, fader.m_updates);
            Assert.False(fader.m_fadeProperties[0].m_finished);

            // Over the next 300 frames, about five seconds, the fade gets at most two more
            // updates, while the fader runs about 30 more frames.
            StandInHost.RunFrames(300);
            Assert.InRange(fade.m_updates, 33, 34);
            Assert.InRange(fader.m_updates, 62, 64);
        }

        [Fact]
        public void ASilentIdleSoundIsSkippedAndOneThatPlaysOrFadesRuns()
        {
            Start(false, Diagnostics);
            var sfx = Spawned<ZSFX>();
            sfx.m_audioSource = sfx.gameObject.AddComponent<AudioSource>();
            sfx.m_playOnAwake = false;
            long dormant = RuntimeStats.ZsfxDormantFrames;
            // A source that is not playing and is not set to play on awake is skipped: two calls
            // leave the update count at zero and add two dormant frames.
            sfx.CustomUpdate(0.1f, 1f);
            sfx.CustomUpdate(0.1f, 1f);
            Assert.Equal(0, sfx.m_updates);
            Assert.Equal(dormant + 2, RuntimeStats.ZsfxDormantFrames);

            // Each of the three cases below runs the update once: a playing source, a fade-out
            // timer at 0 rather than -1, and play on awake.
            sfx.m_audioSource.isPlaying = true;
            sfx.CustomUpdate(0.1f, 1f);
            sfx.m_audioSource.isPlaying = false;
            sfx.m_fadeOutTimer = 0f;
            sfx.CustomUpdate(0.1f, 1f);
            sfx.m_fadeOutTimer = -1f;
            sfx.m_playOnAwake = true;
            sfx.CustomUpdate(0.1f, 1f);
            Assert.Equal(3, sfx.m_updates);
        }

        [Fact]
        public void AHiddenUnconnectedLineIsSkippedAndRecheckedAboutOnceASecond()
        {
            Start(false, Diagnostics);
            var line = Spawned<LineConnect>();
            line.m_lineRenderer = line.gameObject.AddComponent<LineRenderer>();
            long skips = RuntimeStats.LineConnectSkips;
            // A line with a renderer but no target is hidden and checked only two or three times
            // in 120 frames, and every other frame counts as a skip.
            StandInHost.RunFrames(120);
            Assert.InRange(line.m_lateUpdates, 2, 3);
            Assert.False(line.m_lineRenderer.enabled);
            Assert.Equal(120 - line.m_lateUpdates, RuntimeStats.LineConnectSkips - skips);

            // Giving the ZDO a target must enable the line on the very next frame, without waiting
            // for the once-a-second recheck.
            line.m_nview.GetZDO().Set(ZDOVars.s_target, "lever");
            StandInHost.RunFrames(1);
            Assert.True(line.m_lineRenderer.enabled);
        }
    }
}
