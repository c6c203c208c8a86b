/*
 * Helpers for restorable writes and scratch memory. OwnedStateGuard pairs a replaced value with
 * the value written over it. ReusableBufferPool hands out power-of-two arrays of up to 256
 * elements and keeps at most four cleared arrays per element type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RalsaLia.Core;
using HarmonyLib;
using UnityEngine;

namespace RalsaLia.Services
{
    /// <summary>Remembers a value written by this optimizer together with the
    /// value it replaced. The previous value is reported as restorable only
    /// while the guard is still owned and the observed value is unchanged.</summary>
    internal struct OwnedStateGuard<T>
    {
        private readonly T before;
        private readonly T expected;
        private bool owned;

        /// <summary>
        /// A default-constructed guard has owned false and never reports a restorable value.
        /// </summary>
        internal OwnedStateGuard(T before, T expected)
        {
            this.before = before;
            this.expected = expected;
            owned = true;
        }
        /// <summary>
        /// previous is always assigned, but is only valid to restore when the result is true.
        /// Equality uses the default comparer for T.
        /// </summary>
        internal bool TryGetPrevious(T observed, out T previous)
        {
            previous = before;
            return owned && EqualityComparer<T>.Default.Equals(expected, observed);
        }
        /// <summary>
        /// Being a struct, Disown only affects the copy it is called on.
        /// </summary>
        internal void Disown() { owned = false; }
    }

    /// <summary>Small pool of scratch arrays. Returned arrays are cleared
    /// before they are kept for reuse.</summary>
    internal static class ReusableBufferPool<T>
    {
        private const int MaximumPooledLength = 256;
        private const int MaximumRetainedArrays = 4;
        private static readonly Stack<T[]> free = new Stack<T[]>(MaximumRetainedArrays);
        private static int reused, created;

        /// <summary>
        /// Sizes are rounded up to a power of two, for example 5 to 8. Sizes of zero or less get a
        /// new empty array, and sizes above 256 get an exact-size array that is not pooled.
        /// </summary>
        internal static T[] Rent(int minimumLength)
        {
            if (minimumLength <= 0) return new T[0];
            if (minimumLength > MaximumPooledLength) { System.Threading.Interlocked.Increment(ref created); return new T[minimumLength]; }
            int length = 1;
            while (length < minimumLength) length <<= 1;
            lock (free)
            {
                // Only the top of the stack is checked; if it is too short, a new array is created
                // even if a longer one lies below it.
                if (free.Count != 0 && free.Peek().Length >= length) { reused++; return free.Pop(); }
            }
            System.Threading.Interlocked.Increment(ref created);
            return new T[length];
        }

        internal static void Return(T[] buffer)
        {
            if (buffer == null) return;
            // Arrays are cleared even when they are then discarded, so pooled arrays never keep
            // references from an earlier use.
            Array.Clear(buffer, 0, buffer.Length);
            if (buffer.Length == 0 || buffer.Length > MaximumPooledLength) return;
            lock (free) { if (free.Count < MaximumRetainedArrays) free.Push(buffer); }
        }

        internal static string BuildDiagnosticReport()
        {
            lock (free)
            {
                return "pool=" + typeof(T).Name + " retained=" + free.Count +
                    " reused=" + reused + " created=" + created +
                    " maxArrays=" + MaximumRetainedArrays +
                    " maxLength=" + MaximumPooledLength;
            }
        }
        /// <summary>
        /// Each element type has its own static pool, so this clears only the pool for T.
        /// </summary>
        internal static void Clear() { lock (free) { free.Clear(); } }
    }
}
