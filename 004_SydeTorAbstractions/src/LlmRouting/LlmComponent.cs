/*
 * Caps provider invocation attempts at a fixed positive maximum. Concurrent callers claim slots
 * without a lock, and the exception gives callers a distinct error to throw when a claim is
 * refused.
 */
using System;
using System.Threading;

namespace SydeTor.Abstractions.LlmRouting
{
    /// <summary>
    /// Thread-safe cap on provider invocation attempts.
    /// </summary>
    public sealed class LlmProviderInvocationBudget
    {
        private int _consumed;

        public LlmProviderInvocationBudget(int maximumInvocations)
        {
            // Zero or negative maximums are rejected, so every budget allows at least one claim.
            if (maximumInvocations <= 0)
                throw new ArgumentOutOfRangeException(nameof(maximumInvocations));

            MaximumInvocations = maximumInvocations;
        }

        public int MaximumInvocations { get; }

        public int ConsumedInvocations => global::System.Threading.Volatile.Read(ref _consumed);

        public bool Exhausted => ConsumedInvocations >= MaximumInvocations;

        public bool TryConsume()
        {
            while (true)
            {
                int current = Volatile.Read(ref _consumed);
                if (current >= MaximumInvocations)
                    return false;

                // The count only goes up if no other thread changed it since the read, and a lost
                // race loops and rereads. For example, with a maximum of 3 and two threads both
                // reading 2, one gets true and the other rereads 3 and gets false, so the count
                // never passes the maximum.
                int observed = Interlocked.CompareExchange(ref _consumed, current + 1, current);
                if (observed == current)
                    return true;
            }
        }
    }

    public sealed class LlmProviderInvocationLimitException : InvalidOperationException
    {
        public LlmProviderInvocationLimitException()
            : base("The request provider invocation limit is exhausted; no additional provider call was started.")
        {
        }
    }
}
