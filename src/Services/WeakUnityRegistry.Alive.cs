using System;

namespace RalsaLia.Services
{
    internal sealed partial class WeakUnityRegistry<T> where T : UnityEngine.Object
    {
        /// <summary>
        /// Drops every entry whose object was collected or destroyed; the dead list collects the
        /// keys first, so the dictionary is not changed while it is enumerated.
        /// </summary>
        internal void PruneDead()
        {
            dead.Clear();
            foreach (var pair in entries)
            {
                var value = pair.Value.Target as T;
                if (value == null) dead.Add(pair.Key);
            }
            for (int i = 0; i < dead.Count; i++) entries.Remove(dead[i]);
            dead.Clear();
        }

        /// <summary>
        /// Prunes the dead entries, then calls the action for each object that is still alive.
        /// </summary>
        internal void ForEachAlive(Action<T> action)
        {
            PruneDead();
            foreach (var reference in entries.Values)
            {
                var value = reference.Target as T;
                if (value != null) action(value);
            }
        }
    }
}
