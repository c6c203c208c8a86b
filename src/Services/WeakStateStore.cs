using System.Runtime.CompilerServices;

namespace RalsaLia.Services
{
    // A typed key-to-state store whose state lifetime follows the Unity object
    // key. The key must not be captured strongly by the state object.
    internal static class WeakStateStore<TKey, TState>
        where TKey : class
        where TState : class, new()
    {
        private static readonly ConditionalWeakTable<TKey, TState> States = new ConditionalWeakTable<TKey, TState>();
        /// <summary>
        /// The delegate is cached so Get does not allocate one per call.
        /// </summary>
        private static readonly ConditionalWeakTable<TKey, TState>.CreateValueCallback CreateCallback = Create;

        internal static TState Get(TKey key)
        {
            // Creates the state on first access for a key.
            return States.GetValue(key, CreateCallback);
        }

        internal static bool TryGet(TKey key, out TState state)
        {
            state = null;
            // Null-safe: a null key reports no state instead of reaching the table.
            return key != null && States.TryGetValue(key, out state);
        }

        private static TState Create(TKey key)
        {
            return new TState();
        }

        internal static void Remove(TKey key)
        {
            if (key != null) States.Remove(key);
        }
    }
}
