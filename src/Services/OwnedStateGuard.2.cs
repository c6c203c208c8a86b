/*
 * Holds a value captured before a change and the value expected after it; TryGetPrevious always
 * returns the captured value but reports true only while owned and when the observed value equals
 * the expected one.
 */
using System;
using System.Collections.Generic;

namespace RalsaLia.Services
{
    internal struct OwnedStateGuard<T>
    {
        private readonly T before;
        private readonly T expected;
        private bool owned;

        internal OwnedStateGuard(T before, T expected)
        {
            this.before = before;
            this.expected = expected;
            owned = true;
        }

        internal bool TryGetPrevious(T observed, out T previous)
        {
            previous = before;
            return owned && EqualityComparer<T>.Default.Equals(expected, observed);
        }

        internal void Disown() { owned = false; }
    }
}
