/*
 * Tracks LightLod components in a slot list and an instance-id map, plus a separate fading list.
 * Both lists use swap-pop removal, so each Entry records its own positions. Enabling stops each
 * active light's vanilla UpdateLoop coroutine and registers the light; disabling restarts those
 * coroutines and wipes all state. Tick spends a per-frame budget of distance decisions starting at
 * the cursor, then moves every fading light one step toward its target. The reference point comes
 * from FrameCameraSnapshot.
 */
using System;
using System.Collections.Generic;
using RalsaLia.Core;
using UnityEngine;

namespace RalsaLia.Services
{
    // Time-slices LightLod fade decisions: each tracked light is evaluated
    // against a shared reference point in a rotating slot, and only lights
    // whose targets changed or are still fading are advanced every frame.
    internal static class LightLodScheduler
    {
        /// <summary>
        /// Slot order for the rotating cursor. Each Entry.Index mirrors its position here.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Keyed by GetInstanceID. A different LightLod found under the same id replaces the old
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> Map = new Dictionary<int, Entry>();
        private static readonly List<Entry> Fading = new List<Entry>();
        /// <summary>
        /// Next slot to evaluate. It wraps to zero when it reaches Entries.Count.
        /// </summary>
        private static int cursor;
        private static bool enabled;
        /// <summary>
        /// Unspent fractional check budget carried between frames in fractional mode.
        /// </summary>
        private static float fractionalChecks;
        private static bool lastFractionalMode;

        internal static void SetEnabled(bool value)
        {
            // Setting the same value again does nothing, so ownership is taken or given back only
            // once per change.
            if (enabled == value) return;
            enabled = value;
            if (enabled) TakeOwnershipOfExisting();
            else RestoreVanilla();
        }

        internal static void Register(LightLod lod)
        {
            if (!enabled || lod == null) return;
            var id = lod.GetInstanceID();
            Entry e;
            if (Map.TryGetValue(id, out e))
            {
                // The same object registered twice is ignored, while a different object reusing
                // the id evicts the stale entry.
                if (e.Lod == lod) return;
                RemoveEntry(e);
            }
            Vector3 reference;
            // Without a reference point, the new entry starts with both targets false and does not
            // fade until its slot is evaluated.
            var hasPoint = TryGetReferencePoint(out reference);
            AddEntry(lod, id, hasPoint, reference);
        }

        // Evaluates the new light immediately when a reference point is
        // available.
        private static void AddEntry(LightLod lod, int id, bool hasPoint, Vector3 point)
        {
            var e = new Entry
            {
                Lod = lod,
                Id = id,
                Index = Entries.Count,
            };
            Entries.Add(e);
            Map[id] = e;
            if (hasPoint) Evaluate(e, point);
        }

        // Swap-pop removal is idempotent.
        internal static void Unregister(LightLod lod)
        {
            if (lod == null) return;
            Entry e;
            // Removes the entry only if it belongs to this exact object, so a stale component
            // cannot evict a newer one with the same id.
            if (!Map.TryGetValue(lod.GetInstanceID(), out e) || e.Lod != lod) return;
            RemoveEntry(e);
        }

        internal static void Tick(float dt)
        {
            if (!enabled) return;
            if (Entries.Count == 0) return;
            // Without a reference point, no decisions are made this frame, but lights already
            // fading still advance below.
            var hasPoint = TryGetReferencePoint(out var reference);

            if (hasPoint)
            {
                // The interval has a floor of 0.25 s, so a full pass over the slots never takes
                // less than a quarter second.
                var interval = Mathf.Max(0.25f, RuntimeTuning.LightLodDecisionInterval);
                var fractionalMode = Launch.Settings != null &&
                                     Launch.Settings.LightLodFractionalBudget.Value;
                if (fractionalMode != lastFractionalMode)
                {
                    fractionalChecks = 0f;
                    lastFractionalMode = fractionalMode;
                }

                int checksThisFrame;
                if (fractionalMode)
                {
                    // Budget grows by Entries.Count × dt / interval, with dt clamped to [0, 0.25]
                    // and the total capped at Entries.Count. For example, 200 lights with dt 0.016
                    // and interval 0.5 add 6.4, giving 6 checks and carrying 0.4.
                    fractionalChecks = Mathf.Min(
                        Entries.Count,
                        fractionalChecks + Entries.Count * Mathf.Min(0.25f, Mathf.Max(0f, dt)) /
                                           interval);
                    checksThisFrame = Mathf.FloorToInt(fractionalChecks);
                }
                else
                {
                    // Keep every complete slot cycle aligned with elapsed
                    // time across a frame-rate change.
                    checksThisFrame = Mathf.Max(
                        1,
                        Mathf.CeilToInt(
                            Entries.Count * Mathf.Min(0.25f, Mathf.Max(0f, dt)) / interval));
                }

                // Also capped by LightLodChecksPerFrame and by the entry count, so one pass never
                // goes beyond the list.
                var checks = Mathf.Min(Entries.Count,
                    Mathf.Min(RuntimeTuning.LightLodChecksPerFrame, checksThisFrame));
                // Only the checks actually spent are subtracted, so the remaining fraction carries
                // to the next frame.
                if (fractionalMode) fractionalChecks -= checks;
                for (var pulse = 0; pulse < checks && Entries.Count > 0; pulse++)
                {
                    if (cursor >= Entries.Count) cursor = 0;
                    var head = Entries[cursor++];
                    if (head.Lod == null || !head.Lod.enabled ||
                        !head.Lod.gameObject.activeInHierarchy)
                    {
                        // RemoveEntry moves the last entry into this slot. The cursor has already
                        // passed that slot, so the moved entry waits for the next pass.
                        RemoveEntry(head);
                        continue;
                    }

                    Evaluate(head, reference);
                    RuntimeStats.Inc(ref RuntimeStats.LightLodDecisionChecks);
                }
            }
            // Iterates backwards because RemoveFadingAt swaps the last element into index i, and
            // that element has already been processed.
            for (var i = Fading.Count - 1; i >= 0; i--)
            {
                var headFade = Fading[i];
                // Defensive: RemoveEntry removes Fading members synchronously,
                // so a stale entry here is dropped.
                if (!headFade.Fading)
                {
                    RemoveFadingAt(i);
                    continue;
                }

                // Disabled or inactive lights leave the fading list here. They stay in Entries
                // until their slot comes up.
                if (headFade.Lod == null || !headFade.Lod.enabled ||
                    !headFade.Lod.gameObject.activeInHierarchy)
                {
                    RemoveFadingAt(i);
                    continue;
                }

                // AdvanceFade returns true once the light matches its targets.
                if (AdvanceFade(headFade, dt)) RemoveFadingAt(i);
            }
        }

        // Hand every tracked light back to its own vanilla UpdateLoop. One
        // light whose StopCoroutine/StartCoroutine faults must not strand the
        // rest with no updater.
        internal static void RestoreVanilla()
        {
            var stranded = 0;
            string lastError = null;
            try
            {
                for (var i = 0; i < Entries.Count; i++)
                {
                    try
                    {
                        var lod = Entries[i].Lod;
                        // Only enabled, active lights are restarted. Stopping before starting
                        // prevents two UpdateLoop coroutines from running on one light.
                        if (lod != null && lod.enabled && lod.gameObject.activeInHierarchy)
                        {
                            lod.StopCoroutine("UpdateLoop");
                            lod.StartCoroutine("UpdateLoop");
                        }
                    }
                    catch (Exception ex) // record, never abort the rollback
                    {
                        stranded++;
                        if (lastError == null) lastError = ex.GetType().Name + ": " + ex.Message;
                    }
                }
            }
            finally
            {
                // Runs even if the loop throws, so the scheduler always ends up empty after a
                // rollback.
                Entries.Clear();
                Map.Clear();
                Fading.Clear();
                cursor = 0;
                fractionalChecks = 0f;
                lastFractionalMode = false;
                FrameCameraSnapshot.Invalidate();
            }
            if (stranded > 0)
                Launch.LogWarning("LightLod rollback: " + stranded +
                    " component(s) could not restart vanilla UpdateLoop. First error: " + lastError);
        }

        // Enabled mid-session: take over every active light from its
        // vanilla UpdateLoop.
        private static void TakeOwnershipOfExisting()
        {
            // The reference point is fetched lazily, once per pass, and only if at least one light
            // qualifies.
            var referencePoint = Vector3.zero;
            var hasPoint = false;
            var pointFetched = false;
            foreach (var lod in LightLod.m_lights)
            {
                if (lod == null || !lod.enabled || !lod.gameObject.activeInHierarchy) continue;
                // The vanilla coroutine is stopped before registration, so the light is never
                // driven by both.
                lod.StopCoroutine("UpdateLoop");
                var id = lod.GetInstanceID();
                Entry duplicate;
                if (Map.TryGetValue(id, out duplicate))
                {
                    if (duplicate.Lod == lod) continue; // defensive: no double-ownership
                    RemoveEntry(duplicate);
                }
                if (!pointFetched)
                {
                    hasPoint = TryGetReferencePoint(out referencePoint);
                    pointFetched = true;
                }
                AddEntry(lod, id, hasPoint, referencePoint);
            }
        }

        private static bool TryGetReferencePoint(out Vector3 point)
        {
            return FrameCameraSnapshot.TryGetLightReferencePoint(out point);
        }

        private static void Evaluate(Entry e, Vector3 reference)
        {
            var lod = e.Lod;
            if (lod == null || lod.m_light == null) return;
            var diff = lod.transform.position - reference;
            var distSqr = diff.sqrMagnitude;
            // A light is wanted when its LOD is off, or when it is within m_lightDistance and its
            // priority is below the limit. A negative limit means no limit. Squared distances
            // avoid a square root; for example, distance 30 gives 900 < 40² = 1600.
            var wantLight = !lod.m_lightLod ||
                            (distSqr < lod.m_lightDistance * lod.m_lightDistance &&
                             (lod.m_lightPrio < LightLod.m_lightLimit ||
                              LightLod.m_lightLimit < 0));
            var wantShadow = !lod.m_shadowLod ||
                             (distSqr < lod.m_shadowDistance * lod.m_shadowDistance &&
                              (lod.m_lightPrio < LightLod.m_shadowLimit ||
                               LightLod.m_shadowLimit < 0));
            // No target change and no fade in progress means there is nothing
            // to do; a target change or an unsettled light always re-arms.
            var changed = e.TargetLight != wantLight || e.TargetShadow != wantShadow;
            e.TargetLight = wantLight;
            e.TargetShadow = wantShadow;
            if (changed || !IsSettled(e))
                AddFading(e);
        }

        // One frame's worth of the LightLod fade arithmetic.
        private static bool AdvanceFade(Entry e, float dt)
        {
            var lod = e.Lod;
            var light = lod.m_light;
            if (light == null) return true;
            if (lod.m_lightLod)
            {
                if (e.TargetLight)
                {
                    light.enabled = true;
                    // Range moves by m_baseRange per second, so a full fade takes about one
                    // second. For example, with base 10 and dt 0.02, each frame adds 0.2.
                    light.range = Mathf.Min(lod.m_baseRange, light.range + dt * lod.m_baseRange);
                }
                else
                {
                    light.range = Mathf.Max(0f, light.range - dt * lod.m_baseRange);
                    // The light is switched off only once the range reaches exactly zero. This
                    // matches the off state that IsSettled requires.
                    if (light.range <= 0f) light.enabled = false;
                }
            }
            if (lod.m_shadowLod)
            {
                if (e.TargetShadow)
                {
                    // Soft shadows are switched on at the start of a fade-in, and the strength
                    // then rises toward m_baseShadowStrength.
                    light.shadows = LightShadows.Soft;
                    light.shadowStrength =
                        Mathf.Min(lod.m_baseShadowStrength,
                            light.shadowStrength + dt * lod.m_baseShadowStrength);
                }
                else
                {
                    light.shadowStrength =
                        Mathf.Max(0f, light.shadowStrength - dt * lod.m_baseShadowStrength);
                    if (light.shadowStrength <= 0f) light.shadows = LightShadows.None;
                }
            }
            return IsSettled(e);
        }

        private static bool IsSettled(Entry e)
        {
            var lod = e.Lod;
            var light = lod == null ? null : lod.m_light;
            // A missing light counts as settled, so its entry drops out of the fading list instead
            // of staying there.
            if (light == null) return true;
            var lightSettled = true;
            if (lod.m_lightLod)
                lightSettled = e.TargetLight
                    ? light.enabled && light.range >= lod.m_baseRange
                    : !light.enabled && light.range <= 0f;
            var shadowSettled = true;
            if (lod.m_shadowLod)
                shadowSettled = e.TargetShadow
                    ? light.shadows != LightShadows.None && light.shadowStrength >= lod.m_baseShadowStrength
                    : light.shadows == LightShadows.None && light.shadowStrength <= 0f;
            return lightSettled && shadowSettled;
        }

        private static void AddFading(Entry e)
        {
            // The Fading flag keeps an entry from being added to the list twice.
            if (e.Fading) return;
            e.Fading = true;
            e.FadingIndex = Fading.Count;
            Fading.Add(e);
        }

        private static void RemoveFadingAt(int index)
        {
            var last = Fading.Count - 1;
            var removed = Fading[index];
            // Swap-pop removal: the last element fills the gap and its FadingIndex is updated, so
            // removal takes constant time.
            if (index != last)
            {
                var moved = Fading[last];
                Fading[index] = moved;
                moved.FadingIndex = index;
            }
            Fading.RemoveAt(last);
            removed.Fading = false;
            removed.FadingIndex = -1;
        }

        private static void RemoveEntry(Entry e)
        {
            // Index is set to -1 on removal, so a repeated call returns here and does nothing.
            if (e == null || e.Index < 0 || e.Index >= Entries.Count) return;
            // The entry is removed from Fading only if that slot really holds it.
            if (e.FadingIndex >= 0 && e.FadingIndex < Fading.Count &&
                Fading[e.FadingIndex] == e)
                RemoveFadingAt(e.FadingIndex);
            var id = e.Id;
            var last = Entries.Count - 1;
            var moved = Entries[last];
            // When e is itself the last entry, moved is e, and the RemoveAt below still removes it
            // correctly.
            Entries[e.Index] = moved;
            moved.Index = e.Index;
            Entries.RemoveAt(last);
            Map.Remove(id);
            e.Index = -1;
            e.Fading = false;
            e.FadingIndex = -1;
            // Keeps the cursor within range. A cursor equal to the count wraps on the next pick.
            if (cursor > Entries.Count) cursor = Entries.Count;
        }

        /// <summary>
        /// A reference type, so list positions and fade state are updated in place through both the
        /// list and the map. FadingIndex is -1 when the entry is not fading.
        /// </summary>
        private sealed class Entry
        {
            internal LightLod Lod;
            internal int Id;
            internal int Index;
            internal bool TargetLight;
            internal bool TargetShadow;
            internal bool Fading;
            internal int FadingIndex = -1;
        }
    }
}
