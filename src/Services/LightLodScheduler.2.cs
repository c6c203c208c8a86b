using System;
using System.Collections.Generic;
using UnityEngine;
using RalsaLia.Core;

namespace RalsaLia.Services;

// Owns LightLod.UpdateLoop logic for all lights.
//
// Vanilla starts one blocking UpdateLoop coroutine per light component. This scheduler
// lets any active LightLod Awake register once, then refreshes at most a bounded slice.
// Changed targets enter a separate active-fade list so fade timing
// remains independent of the threshold-check interval.
internal static class LightLodScheduler
{
    /// <summary>
    /// Per-light bookkeeping. Index is the slot in Entries, and FadingIndex is the slot in Fading
    /// or -1, so both removals run in constant time.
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

    /// <summary>
    /// Entries is swap-removed, so its order is not registration order. Map keys on the instance ID
    /// so a reused ID with a different component object can be detected.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    private static readonly Dictionary<int, Entry> Map = new();
    private static readonly List<Entry> Fading = new();

    private static int cursor;
    private static bool enabled;

    // When fractional-budget is on, the scheduler accrues a small fractional check count each tick
    // instead of rounding the per-tick check target up to at least one check.
    private static float fractionalChecks;
    /// <summary>
    /// This tracks the last mode so a switch between fractional and rounded budgets can be seen and
    /// the accumulator reseeded.
    /// </summary>
    private static bool lastFractionalMode;

    // Turning the scheduler off is a complete compatibility rollback: vanilla lights own their own
    // UpdateLoop again, and no scheduler entry remains. Enabling while the optimizer is already
    // running takes ownership of existing lights without waiting for a future Awake event.
    internal static void SetEnabled(bool value)
    {
        // A repeated call with the same value does nothing, so ownership is never taken twice and
        // vanilla coroutines are not restarted twice.
        if (enabled == value) return;
        enabled = value;
        if (enabled) TakeOwnershipOfExisting();
        else RestoreVanilla();
    }

    // Called when a light component wakes up.
    internal static void Register(LightLod lod)
    {
        if (!enabled || lod == null) return;
        int id = lod.GetInstanceID();

        // A duplicate registration for the same component keeps its existing entry.
        if (Map.TryGetValue(id, out Entry existing))
        {
            // The same ID held by a different object means the old entry is stale, so it is
            // replaced rather than kept.
            if (existing.Lod == lod) return;
            RemoveEntry(existing);
        }

        bool hasPoint = TryGetReferencePoint(out Vector3 point);
        AddEntry(lod, id, hasPoint, point);
    }

    private static void AddEntry(LightLod lod, int id, bool hasPoint, Vector3 point)
    {
        // New entries go at the end. The cursor reaches them on a later sweep unless an immediate
        // evaluation follows.
        Entry e = new() { Lod = lod, Id = id, Index = Entries.Count };
        Entries.Add(e);
        Map[id] = e;
        // Evaluate with the already-captured camera/player snapshot.
        if (hasPoint) Evaluate(e, point);
    }

    // The light's current state is left unchanged.
    internal static void Unregister(LightLod lod)
    {
        if (lod == null) return;
        if (!Map.TryGetValue(lod.GetInstanceID(), out Entry e) || e.Lod != lod) return;
        RemoveEntry(e);
    }

    internal static void Tick(float dt)
    {
        if (!enabled || Entries.Count == 0) return;

        // Use the per-frame camera/player reference snapshot.
        bool hasReference = TryGetReferencePoint(out Vector3 reference);
        if (hasReference)
        {
            // The interval is at least 0.25 s. With 400 lights, dt 0.02 and an interval of 0.5,
            // rounded mode gives ceil(400*0.02/0.5) = 16 checks.
            float interval = Mathf.Max(0.25f, RuntimeTuning.LightLodDecisionInterval);
            bool fractionalMode = Launch.Settings != null && Launch.Settings.LightLodFractionalBudget.Value;
            // A mode switch reseeds the accumulator so the first fractional tick does not
            // burst-evaluate from a stale count.
            if (fractionalMode != lastFractionalMode)
            {
                fractionalChecks = 0.0f;
                lastFractionalMode = fractionalMode;
            }

            int checks;
            if (fractionalMode)
            {
                // Accrue a fractional check count each tick and evaluate only whole checks.
                // The accumulator is capped by the queue size.
                fractionalChecks = Mathf.Min(Entries.Count, fractionalChecks + Entries.Count * Mathf.Min(0.25f, Mathf.Max(0.0f, dt)) / interval);
                checks = Mathf.FloorToInt(fractionalChecks);
            }
            else
            {
                // Round the per-tick budget up to at least 1 so a very large queue still drains
                // and the cursor keeps sweeping through it.
                checks = Mathf.Max(1, Mathf.CeilToInt(Entries.Count * Mathf.Min(0.25f, Mathf.Max(0.0f, dt)) / interval));
            }

            // The configured per-frame cap (32 to 4096) bounds the work even when the rate-based
            // budget is larger.
            int count = Mathf.Min(Entries.Count, Mathf.Min(RuntimeTuning.LightLodChecksPerFrame, checks));
            // Only the checks actually granted are subtracted, so any leftover fraction carries
            // into the next tick.
            if (fractionalMode) fractionalChecks -= count;

            for (int n = 0; n < count && Entries.Count > 0; n++)
            {
                // The wrap happens before the read because RemoveEntry can shrink the list below
                // the cursor.
                if (cursor >= Entries.Count) cursor = 0;
                Entry e = Entries[cursor++];
                if (e.Lod == null || !e.Lod.enabled || !e.Lod.gameObject.activeInHierarchy)
                {
                    // Removal swaps the last entry into this slot after the cursor has already
                    // advanced past it. That moved entry is skipped until the next sweep.
                    RemoveEntry(e);
                    continue;
                }
                Evaluate(e, reference);
                RuntimeStats.Inc(ref RuntimeStats.LightLodDecisionChecks);
            }
        }

        // Fades advance every tick and are never skipped by a threshold poll.
        for (int n = Fading.Count - 1; n >= 0; n--)
        {
            Entry e = Fading[n];
            // Entries removed elsewhere can leave a stale slot here, and it is dropped.
            if (!e.Fading)
            {
                RemoveFadingAt(n);
                continue;
            }
            if (e.Lod == null || !e.Lod.enabled || !e.Lod.gameObject.activeInHierarchy)
            {
                RemoveFadingAt(n);
                continue;
            }
            if (AdvanceFade(e, dt)) RemoveFadingAt(n);
        }
    }

    // Restart each owned light's vanilla UpdateLoop coroutine and drop all scheduler state.
    internal static void RestoreVanilla()
    {
        int restoreFailures = 0;
        string firstRestoreFailure = null;
        // finally clears scheduler state even if iteration throws, so no entry survives a
        // rollback.
        try
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                // Each light gets its own try so one failing component does not stop the others
                // being restored. Only the first error is kept for the log.
                try
                {
                    LightLod lod = Entries[i].Lod;
                    if (lod != null && lod.enabled && lod.gameObject.activeInHierarchy)
                    {
                        // The stop comes before the start so a light never runs two UpdateLoop
                        // coroutines.
                        lod.StopCoroutine("UpdateLoop");
                        lod.StartCoroutine("UpdateLoop");
                    }
                }
                catch (Exception ex)
                {
                    restoreFailures++;
                    if (firstRestoreFailure == null) firstRestoreFailure = ex.GetType().Name + ": " + ex.Message;
                }
            }
        }
        finally
        {
            Entries.Clear();
            Map.Clear();
            Fading.Clear();
            cursor = 0;
            fractionalChecks = 0.0f;
            lastFractionalMode = false;
            // Drop the cached camera/player snapshot as well.
            FrameCameraSnapshot.Invalidate();
        }

        if (restoreFailures != 0)
            Launch.LogWarning("LightLod rollback: " + restoreFailures + " component(s) could not restart vanilla UpdateLoop. First error: " + firstRestoreFailure);
    }

    // Take over lights that are already active when the scheduler is enabled.
    // The reference point is looked up once for the whole pass.
    private static void TakeOwnershipOfExisting()
    {
        // The reference lookup is deferred until the first light that needs an entry, and it
        // happens at most once for the whole pass.
        Vector3 referencePoint = Vector3.zero;
        bool hasReference = false;
        bool checkedReference = false;

        foreach (LightLod lod in LightLod.m_lights)
        {
            if (lod == null || !lod.enabled || !lod.gameObject.activeInHierarchy) continue;
            // The vanilla coroutine is stopped even for lights that are already registered, so
            // ownership always ends up with the scheduler.
            lod.StopCoroutine("UpdateLoop");

            int id = lod.GetInstanceID();
            if (Map.TryGetValue(id, out Entry existing))
            {
                if (existing.Lod == lod) continue;
                RemoveEntry(existing);
            }

            if (!checkedReference)
            {
                hasReference = TryGetReferencePoint(out referencePoint);
                checkedReference = true;
            }
            AddEntry(lod, id, hasReference, referencePoint);
        }
    }

    // Camera/player reference point from the per-frame snapshot.
    private static bool TryGetReferencePoint(out Vector3 point)
    {
        return FrameCameraSnapshot.TryGetLightReferencePoint(out point);
    }

    private static void Evaluate(Entry e, Vector3 reference)
    {
        LightLod lod = e.Lod;
        if (lod == null || lod.m_light == null) return;

        Vector3 delta = lod.transform.position - reference;
        // Squared distance is compared against squared thresholds, which avoids a square root.
        float distance = delta.sqrMagnitude;
        // && binds tighter than ||, so a light with LOD off always targets on. A negative limit
        // means there is no priority cap.
        bool targetLight = !lod.m_lightLod || distance < lod.m_lightDistance * lod.m_lightDistance &&
                           (lod.m_lightPrio < LightLod.m_lightLimit || LightLod.m_lightLimit < 0);
        bool targetShadow = !lod.m_shadowLod || distance < lod.m_shadowDistance * lod.m_shadowDistance &&
                            (lod.m_lightPrio < LightLod.m_shadowLimit || LightLod.m_shadowLimit < 0);
        bool changed = e.TargetLight != targetLight || e.TargetShadow != targetShadow;
        e.TargetLight = targetLight;
        e.TargetShadow = targetShadow;

        // An unchanged target is still queued if the light has not reached that target yet, for
        // example after external changes.
        if (changed || !IsSettled(e)) AddFading(e);
    }

    private static bool AdvanceFade(Entry e, float dt)
    {
        LightLod lod = e.Lod;
        Light light = lod.m_light;
        if (light == null) return true;

        if (lod.m_lightLod)
        {
            if (e.TargetLight)
            {
                light.enabled = true;
                // The range rises by baseRange per second, so a full fade in or out takes about
                // one second.
                light.range = Mathf.Min(lod.m_baseRange, light.range + dt * lod.m_baseRange);
            }
            else
            {
                light.range = Mathf.Max(0.0f, light.range - dt * lod.m_baseRange);
                if (light.range <= 0.0f) light.enabled = false;
            }
        }

        if (lod.m_shadowLod)
        {
            if (e.TargetShadow)
            {
                // Shadows are switched on first and the strength then ramps up. The shadow type is
                // turned off only once the strength reaches 0.
                light.shadows = LightShadows.Soft;
                light.shadowStrength = Mathf.Min(lod.m_baseShadowStrength, light.shadowStrength + dt * lod.m_baseShadowStrength);
            }
            else
            {
                light.shadowStrength = Mathf.Max(0.0f, light.shadowStrength - dt * lod.m_baseShadowStrength);
                if (light.shadowStrength <= 0.0f) light.shadows = LightShadows.None;
            }
        }

        return IsSettled(e);
    }

    private static bool IsSettled(Entry e)
    {
        LightLod lod = e.Lod;
        Light light = lod == null ? null : lod.m_light;
        // A missing Light counts as settled so the entry leaves the fade list.
        if (light == null) return true;

        bool lightDone = true;
        if (lod.m_lightLod) lightDone = e.TargetLight ? (light.enabled && light.range >= lod.m_baseRange) : (!light.enabled && light.range <= 0.0f);

        bool shadowDone = true;
        if (lod.m_shadowLod) shadowDone = e.TargetShadow ? (light.shadows != LightShadows.None && light.shadowStrength >= lod.m_baseShadowStrength) : (light.shadows == LightShadows.None && light.shadowStrength <= 0.0f);

        return lightDone && shadowDone;
    }

    private static void AddFading(Entry e)
    {
        if (e.Fading) return;
        e.Fading = true;
        e.FadingIndex = Fading.Count;
        Fading.Add(e);
    }

    /// <summary>
    /// This is a swap-remove, so the order of Fading is not preserved.
    /// </summary>
    private static void RemoveFadingAt(int index)
    {
        int last = Fading.Count - 1;
        Entry removed = Fading[index];
        if (index != last)
        {
            Entry moved = Fading[last];
            Fading[index] = moved;
            moved.FadingIndex = index;
        }
        Fading.RemoveAt(last);
        removed.Fading = false;
        removed.FadingIndex = -1;
    }

    private static void RemoveEntry(Entry e)
    {
        if (e == null || e.Index < 0 || e.Index >= Entries.Count) return;

        // Fading is removed first while FadingIndex is still valid, and only if the slot really
        // holds this entry.
        if (e.FadingIndex >= 0 && e.FadingIndex < Fading.Count && Fading[e.FadingIndex] == e)
            RemoveFadingAt(e.FadingIndex);

        int removed = e.Id;
        int lastIndex = Entries.Count - 1;
        Entry moved = Entries[lastIndex];
        // When e is the last entry, moved is e itself, and its Index is reset to -1 below.
        Entries[e.Index] = moved;
        moved.Index = e.Index;
        Entries.RemoveAt(lastIndex);

        Map.Remove(removed);
        e.Index = -1;
        e.Fading = false;
        e.FadingIndex = -1;
        // The cursor is clamped so the next Tick wraps it to 0 rather than reading out of range.
        if (cursor > Entries.Count) cursor = Entries.Count;
    }
}
