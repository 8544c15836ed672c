/*
 * Runs work for one conversation id at a time by handing out leases backed by a per-id one-slot
 * semaphore. Entries are reference-counted under a single lock, so the dictionary entry and its
 * semaphore are removed and disposed once the last holder or waiter leaves, cancelled waiters
 * included.
 */
namespace SydeTor.Agent.Runtime;

public sealed class AgentConversationExecutionGate
{
    public static AgentConversationExecutionGate Shared { get; } = new();
    readonly object _sync = new();
    readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Users counts the holder plus every waiter, not just the holder.
    /// </summary>
    sealed class Entry { public SemaphoreSlim Gate { get; } = new(1, 1); public int Users; }

    public async ValueTask<IAsyncDisposable> AcquireAsync(string conversationId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        Entry entry;
        lock (_sync)
        {
            if (!_entries.TryGetValue(conversationId, out entry!)) _entries.Add(conversationId, entry = new());
            // Counted before waiting so a concurrent release cannot remove and dispose the
            // semaphore being waited on.
            entry.Users++;
        }
        try { await entry.Gate.WaitAsync(ct).ConfigureAwait(false); }
        catch { Release(conversationId, entry, false); throw; }
        return new Lease(this, conversationId, entry);
    }

    void Release(string conversationId, Entry entry, bool acquired)
    {
        lock (_sync)
        {
            if (acquired) entry.Gate.Release();
            // Example: one holder and one waiter give Users 2; the holder's release leaves 1 and
            // keeps the entry.
            if (--entry.Users != 0) return;
            _entries.Remove(conversationId);
            entry.Gate.Dispose();
        }
    }

    sealed class Lease(AgentConversationExecutionGate owner, string conversationId, Entry entry)
        : IAsyncDisposable
    {
        int _released;
        public ValueTask DisposeAsync()
        {
            // Repeated disposal releases the slot only once.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                owner.Release(conversationId, entry, true);
            return ValueTask.CompletedTask;
        }
    }
}
