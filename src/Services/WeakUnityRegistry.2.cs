/*
 * Tracks Unity objects by instance id through weak references, so the registry does not keep them
 * alive. PruneDead is called after every 64 new ids to drop entries whose objects have gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalsaLia.Services;

internal sealed partial class WeakUnityRegistry<T>
    where T : UnityEngine.Object
{
    private readonly Dictionary<int, System.WeakReference> entries = new();
    private readonly List<int> dead = new();
    private int addsUntilPrune = 64;

    internal int Count { get { return entries.Count; } }

    internal void Add(T value)
    {
        if (value == null) return;
        int id = value.GetInstanceID();
        if (entries.TryGetValue(id, out System.WeakReference existing))
        {
            // A known id pointing at a different object is retargeted in place and does not count
            // toward the pruning countdown.
            if (existing.Target != (object)value) existing.Target = value;
            return;
        }
        entries.Add(id, new System.WeakReference(value));
        if (--addsUntilPrune <= 0)
        {
            addsUntilPrune = 64;
            PruneDead();
        }
    }

    internal void Remove(T value)
    {
        if (value == null) return;
        int id = value.GetInstanceID();
        // Removes the entry only when it still refers to this exact object, so a stale caller
        // cannot evict a retargeted entry.
        if (entries.TryGetValue(id, out System.WeakReference existing) && existing.Target == (object)value) entries.Remove(id);
    }

    internal void Clear()
    {
        entries.Clear();
        dead.Clear();
        addsUntilPrune = 64;
    }
}
