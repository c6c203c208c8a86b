/*
 * Keeps a small stack of cleared arrays per element type for reuse. Requests of up to 256 elements
 * can be served from the stack, while larger ones always get fresh arrays that Return does not
 * keep; counters track reuse for the diagnostic report.
 */
using System;
using System.Collections.Generic;

namespace RalsaLia.Services
{
    /// <summary>Bounded completed-buffer leases for small, non-escaping no-allocation helpers.</summary>
    internal static class ReusableBufferPool<T>
    {
        private const int MaximumPooledLength = 256;
        private const int MaximumRetainedArrays = 4;
        private static readonly Stack<T[]> free = new Stack<T[]>(MaximumRetainedArrays);
        private static int reused;
        private static int created;

        internal static T[] Rent(int minimumLength)
        {
            if (minimumLength <= 0) return new T[0];
            if (minimumLength > MaximumPooledLength) { System.Threading.Interlocked.Increment(ref created); return new T[minimumLength]; }
            // Pooled requests are rounded up to a power of two: 5 becomes 8, and 256 stays 256.
            int size = 1;
            while (size < minimumLength) size <<= 1;
            lock (free)
            {
                // Only the top buffer is checked: if it is too small a new array is created, and a
                // reused buffer may be longer than requested.
                if (free.Count > 0 && free.Peek().Length >= size) { reused++; return free.Pop(); }
            }
            System.Threading.Interlocked.Increment(ref created);
            return new T[size];
        }

        internal static void Return(T[] buffer)
        {
            if (buffer == null) return;
            // Every returned buffer is cleared, even one too large to keep; at most four small
            // buffers are retained.
            Array.Clear(buffer, 0, buffer.Length);
            if (buffer.Length == 0 || buffer.Length > MaximumPooledLength) return;
            lock (free) { if (free.Count < MaximumRetainedArrays) free.Push(buffer); }
        }

        internal static string BuildDiagnosticReport()
        {
            lock (free)
            {
                return "pool=" + typeof(T).Name + " retained=" + free.Count + " reused=" + reused + " created=" + created +
                    " maxArrays=" + MaximumRetainedArrays + " maxLength=" + MaximumPooledLength;
            }
        }

        internal static void Clear() { lock (free) free.Clear(); }
    }
}
