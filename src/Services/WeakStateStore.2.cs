/*
 * Attaches lazily created state objects to keys without keeping the keys alive, and the state
 * becomes collectable along with its key.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RalsaLia.Services;

internal static class WeakStateStore<TKey, TState>
    where TKey : class
    where TState : class, new()
{
    private static readonly ConditionalWeakTable<TKey, TState> States = new ConditionalWeakTable<TKey, TState>();
    private static readonly ConditionalWeakTable<TKey, TState>.CreateValueCallback CreateCallback = Create;

    internal static TState Get(TKey key)
    {
        // Creates a new TState on the first lookup for a key and returns that same instance on
        // later lookups.
        return States.GetValue(key, CreateCallback);
    }

    internal static bool TryGet(TKey key, out TState state)
    {
        state = null;
        // A null key reports no state rather than querying the table.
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
