using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalsaLia.Services
{
    // A registry for Unity objects keyed by instance id and held weakly.
    // Dead references are pruned after a bounded batch of additions.
    internal sealed partial class WeakUnityRegistry<T> where T : UnityEngine.Object
    {
        /// <summary>
        /// Keyed by instance id and held through WeakReference, so registration does not keep the
        /// object alive.
        /// </summary>
        private readonly Dictionary<int, WeakReference> entries = new Dictionary<int, WeakReference>();
        private readonly List<int> dead = new List<int>();
        private int addsUntilPrune = 64;

        internal int Count { get { return entries.Count; } }

        internal void Add(T value)
        {
            if (value == null) return;
            var key = value.GetInstanceID();
            WeakReference reference;
            if (entries.TryGetValue(key, out reference))
            {
                // Target is typed as object, so this is a reference comparison. A new object under
                // a known id is retargeted without counting as an addition.
                if (reference.Target == value) return;
                reference.Target = value;
            }
            else
            {
                entries.Add(key, new WeakReference(value));
                // Prunes once per 64 new keys; retargeting never advances the count.
                if (--addsUntilPrune <= 0)
                {
                    // Bound the O(capacity) retained-WeakReference scan to
                    // creation batches instead of every churned object.
                    addsUntilPrune = 64;
                    PruneDead();
                }
            }
        }

        internal void Remove(T value)
        {
            if (value == null) return;
            WeakReference reference;
            var key = value.GetInstanceID();
            // Removes only when the stored target is this exact object.
            if (entries.TryGetValue(key, out reference) && reference.Target == value)
                entries.Remove(key);
        }

        internal void Clear()
        {
            entries.Clear();
            dead.Clear();
            addsUntilPrune = 64;
        }
    }
}
