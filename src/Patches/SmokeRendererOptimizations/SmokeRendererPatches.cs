/*
 * Takes over three SmokeRenderer methods. LateUpdate is rate-limited per instance by
 * RuntimeTuning.SmokeRendererInterval. On due frames with adaptive buffers on, it is replaced by
 * OptimizedLateUpdate, which grows each chunk's particle buffer only as far as needed.
 * AddSmokeToChunk creates new chunks with a small configurable buffer instead of a full-size one.
 * TransferSmokeBetweenChunks collects the needed moves in a reused static list before applying
 * them. AddSmokeToChunkPrefix adds a key to all three chunk dictionaries together, and
 * OptimizedLateUpdate looks up each particle-system key in the other two.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.SmokeRendererOptimizations
{
    internal static class SmokeRendererPatches
    {
        /// <summary>
        /// Cap for doubling growth and the baseline from which avoided particle slots are counted.
        /// </summary>
        private const int VanillaChunkParticleCapacity = 100;
        private sealed class State
        {
            internal int Epoch;
            internal float NextUpdate;
        }

        private struct SmokeMove
        {
            internal Vector3Int From;
            internal Vector3Int To;
            internal Smoke Smoke;
        }

        /// <summary>
        /// Static and reused by every transfer pass, so no list is allocated per call. It is
        /// cleared before and after each pass.
        /// </summary>
        private static readonly List<SmokeMove> Moves = new List<SmokeMove>(32);
        private static PatchRuntimeGate lateGate;
        private static PatchRuntimeGate addGate;
        private static PatchRuntimeGate transferGate;

        internal static void Install(PatchInstaller installer)
        {
            lateGate = installer.Install(
                "SmokeRenderer.LateUpdate presentation/memory optimizer",
                AccessTools.Method(typeof(SmokeRenderer), "LateUpdate", Type.EmptyTypes),
                AccessTools.Method(typeof(SmokeRendererPatches), nameof(LateUpdatePrefix)),
                null,
                Launch.Settings.SmokeRenderer,
                true,
                true,
                null);

            addGate = installer.Install(
                "SmokeRenderer.AddSmokeToChunk adaptive particle buffer",
                AccessTools.Method(typeof(SmokeRenderer), "AddSmokeToChunk", new[] { typeof(Vector3Int), typeof(Smoke) }),
                AccessTools.Method(typeof(SmokeRendererPatches), nameof(AddSmokeToChunkPrefix)),
                null,
                Launch.Settings.SmokeAdaptiveChunkBuffers,
                true,
                true,
                null);

            transferGate = installer.Install(
                "SmokeRenderer.TransferSmokeBetweenChunks no-allocation replacement",
                AccessTools.Method(typeof(SmokeRenderer), "TransferSmokeBetweenChunks", Type.EmptyTypes),
                AccessTools.Method(typeof(SmokeRendererPatches), nameof(TransferSmokeBetweenChunksPrefix)),
                null,
                Launch.Settings.SmokeNoAllocChunkTransfers,
                true,
                true,
                null);
        }

        private static bool LateUpdatePrefix(SmokeRenderer __instance)
        {
            if (lateGate == null || !lateGate.Enabled || __instance == null)
                return true;

            State state = WeakStateStore<SmokeRenderer, State>.Get(__instance);
            // An epoch change resets the schedule, so the next call is treated by IsDue as a fresh
            // start.
            if (state.Epoch != lateGate.Epoch)
            {
                state.Epoch = lateGate.Epoch;
                state.NextUpdate = 0f;
            }

            // Frames that are not due skip the original entirely. A skip is counted only when the
            // renderer holds at least one chunk.
            if (!UpdateRateLimiter.IsDue(
                    ref state.NextUpdate,
                    RuntimeTuning.SmokeRendererInterval,
                    Time.time,
                    __instance.GetInstanceID()))
            {
                if (__instance.m_chunkedSmoke != null && __instance.m_chunkedSmoke.Count > 0)
                    RuntimeStats.Inc(ref RuntimeStats.SmokeRendererSkips);
                return false;
            }

            // With adaptive buffers off, a due frame runs the original LateUpdate instead of the
            // optimized one.
            if (!Launch.Settings.SmokeAdaptiveChunkBuffers.Value)
                return true;

            OptimizedLateUpdate(__instance);
            return false;
        }

        private static bool AddSmokeToChunkPrefix(SmokeRenderer __instance, Vector3Int chunk, Smoke smoke)
        {
            if (addGate == null || !addGate.Enabled || __instance == null)
                return true;
            if (!Launch.Settings.SmokeAdaptiveChunkBuffers.Value)
                return true;

            // A new chunk gets all three entries at once: a smoke list, a particle system
            // instantiated at the chunk's world position, and a particle buffer.
            if (!__instance.m_chunkedSmoke.ContainsKey(chunk))
            {
                __instance.m_chunkedSmoke.Add(chunk, new List<Smoke>());
                __instance.m_chunkedParticleSystems.Add(
                    chunk,
                    UnityEngine.Object.Instantiate(
                        __instance._particleSystemPrefab,
                        __instance.ChunkToWorld(chunk),
                        Quaternion.identity));
                // The setting is clamped to 1..100. A value of 16 gives a 16-slot buffer and
                // records 84 slots avoided, while 100 or more records none.
                int firstCapacity = Mathf.Clamp(
                    Launch.Settings.SmokeInitialChunkParticleCapacity.Value,
                    1,
                    VanillaChunkParticleCapacity);
                __instance.m_chunkedParticles.Add(
                    chunk,
                    new UnityEngine.ParticleSystem.Particle[firstCapacity]);
                RuntimeStats.Add(ref RuntimeStats.SmokeParticleSlotsAvoided, VanillaChunkParticleCapacity - firstCapacity);
            }

            List<Smoke> list = __instance.m_chunkedSmoke[chunk];
            // Contains stops a smoke from being listed twice when it is added to a chunk it is
            // already in.
            if (!list.Contains(smoke))
                list.Add(smoke);
            smoke.RenderChunk = chunk;
            return false;
        }

        private static bool TransferSmokeBetweenChunksPrefix(SmokeRenderer __instance)
        {
            if (transferGate == null || !transferGate.Enabled || __instance == null)
                return true;
            if (!Launch.Settings.SmokeNoAllocChunkTransfers.Value)
                return true;

            // Moves are buffered so the chunk dictionary is not modified while iterating.
            Moves.Clear();
            // Only smokes whose current position maps to a different chunk are queued.
            foreach (KeyValuePair<Vector3Int, List<Smoke>> pair in __instance.m_chunkedSmoke)
            {
                Vector3Int from = pair.Key;
                List<Smoke> list = pair.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    Smoke smoke = list[i];
                    Vector3Int to = __instance.PositionToChunk(smoke.transform.position);
                    if (to != from)
                    {
                        Moves.Add(new SmokeMove { From = from, To = to, Smoke = smoke });
                        RuntimeStats.Inc(ref RuntimeStats.SmokeMoveAllocationsAvoided);
                    }
                }
            }

            for (int i = 0; i < Moves.Count; i++)
            {
                SmokeMove move = Moves[i];
                __instance.RemoveSmokeFromChunk(move.From, move.Smoke);
                // AddSmokeToChunk is itself patched, so a target chunk created here gets the
                // adaptive buffer when that gate is on.
                __instance.AddSmokeToChunk(move.To, move.Smoke);
            }
            Moves.Clear();
            return false;
        }

        private static void OptimizedLateUpdate(SmokeRenderer instance)
        {
            // Runs the transfer first, so each smoke sits in the chunk for its current position
            // before particles are written.
            instance.TransferSmokeBetweenChunks();

            foreach (Vector3Int chunk in instance.m_chunkedParticleSystems.Keys)
            {
                ParticleSystem system = instance.m_chunkedParticleSystems[chunk];
                List<Smoke> smokeList = instance.m_chunkedSmoke[chunk];
                UnityEngine.ParticleSystem.Particle[] particles = instance.m_chunkedParticles[chunk];

                int writeCount = smokeList.Count;
                int extinguishCount = system.particleCount;
                // The buffer must hold every smoke to write and every live particle to extinguish.
                int requiredCount = Mathf.Max(writeCount, extinguishCount);

                // Grow by doubling up to the vanilla capacity; beyond that, grow to the exact required count.
                if (particles == null || particles.Length < requiredCount)
                {
                    int oldLength = particles == null ? 0 : particles.Length;
                    int newLength = Mathf.Max(1, oldLength);
                    // Growth examples: a 16-slot buffer needing 20 grows to 32; a 64-slot buffer
                    // needing 90 stops at 100; a 100-slot buffer needing 150 goes straight to 150;
                    // a null buffer starts from 1.
                    while (newLength < requiredCount && newLength < VanillaChunkParticleCapacity)
                        newLength = Mathf.Min(VanillaChunkParticleCapacity, newLength * 2);
                    if (newLength < requiredCount)
                        newLength = requiredCount;

                    particles = new UnityEngine.ParticleSystem.Particle[newLength];
                    instance.m_chunkedParticles[chunk] = particles;
                    RuntimeStats.Inc(ref RuntimeStats.SmokeChunkBufferGrows);
                }

                // Emits only as many particles as needed for each smoke to have one live particle
                // to write into.
                if (writeCount > extinguishCount)
                    system.Emit(writeCount - extinguishCount);

                for (int i = 0; i < writeCount; i++)
                {
                    Smoke item = smokeList[i];
                    particles[i] = item.GetParticleValues();
                    particles[i].startColor = instance.m_smokeColor * new Color(1f, 1f, 1f, item.GetAlpha());
                    particles[i].startSize = instance.m_smokeBallSize;
                }

                // The particle count after Emit may exceed the buffer.
                extinguishCount = system.particleCount;
                // The buffer is remade at the exact count and the smoke values are written again,
                // since the new array starts empty.
                if (particles.Length < extinguishCount)
                {
                    particles = new UnityEngine.ParticleSystem.Particle[extinguishCount];
                    instance.m_chunkedParticles[chunk] = particles;
                    RuntimeStats.Inc(ref RuntimeStats.SmokeChunkBufferGrows);

                    for (int i = 0; i < writeCount; i++)
                    {
                        Smoke item = smokeList[i];
                        particles[i] = item.GetParticleValues();
                        particles[i].startColor = instance.m_smokeColor * new Color(1f, 1f, 1f, item.GetAlpha());
                        particles[i].startSize = instance.m_smokeBallSize;
                    }
                }

                // Particles beyond the smoke count get a negative remaining lifetime, so the
                // SetParticles call removes them.
                for (int i = writeCount; i < extinguishCount; i++)
                    particles[i].remainingLifetime = -1f;

                system.SetParticles(particles, extinguishCount);
            }
        }
    }
}
