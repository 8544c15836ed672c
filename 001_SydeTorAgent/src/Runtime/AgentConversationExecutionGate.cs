/*
 * Serializes runs per conversation id, while different ids run concurrently. Each id maps to an
 * entry holding a one-slot semaphore and a count of callers currently waiting for or holding it.
 * TryAcquire takes the slot without blocking and AcquireAsync awaits it; both return a lease whose
 * disposal frees the slot. When the last user leaves, the entry is removed and its semaphore
 * disposed, so idle conversations keep no state.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// In-process single-runner gate. Distinct conversations proceed concurrently.
/// </summary>
public sealed class AgentConversationExecutionGate
{
    public static AgentConversationExecutionGate Shared { get; } = new();
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Users counts waiters as well as the holder, so an entry cannot be removed while someone
    /// still waits on its semaphore.
    /// </summary>
    private sealed class Entry { public SemaphoreSlim Gate { get; } = new(1, 1); public int Users; }
    private sealed class Lease(AgentConversationExecutionGate owner, string conversationId, Entry entry) : IAsyncDisposable
    {
        private int _released;
        public ValueTask DisposeAsync()
        { if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release(conversationId, entry, true); return ValueTask.CompletedTask; }
    }
    public bool TryAcquire(string conversationId, out IAsyncDisposable? lease)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        // Users is raised inside the lock before waiting, so a concurrent Release cannot remove
        // and dispose this entry between the lookup and the wait.
        Entry entry; lock (_sync) { if (!_entries.TryGetValue(conversationId, out entry!)) _entries.Add(conversationId, entry = new()); entry.Users++; }
        if (entry.Gate.Wait(0)) { lease = new Lease(this, conversationId, entry); return true; }
        // Passing false drops the user count without releasing a slot this caller never took.
        Release(conversationId, entry, false); lease = null; return false;
    }
    public async ValueTask<IAsyncDisposable> AcquireAsync(string conversationId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        Entry entry; lock (_sync) { if (!_entries.TryGetValue(conversationId, out entry!)) _entries.Add(conversationId, entry = new()); entry.Users++; }
        try { await entry.Gate.WaitAsync(ct).ConfigureAwait(false); }
        catch { Release(conversationId, entry, false); throw; }
        return new Lease(this, conversationId, entry);
    }
    private void Release(string conversationId, Entry entry, bool acquired)
    { lock (_sync)
      { if (acquired) entry.Gate.Release(); if (--entry.Users != 0) return; _entries.Remove(conversationId); entry.Gate.Dispose(); } }
}
