/*
 * Keeps the latest readiness record for each provider, keyed by trimmed name and matched
 * case-insensitively, and raises a version counter whenever the stored contents change. Record
 * stamps and normalizes each incoming record, then merges it with any existing entry inside
 * AddOrUpdate. TryGet and Snapshot filter entries by age against the injected clock. Invalidate
 * and InvalidateAll remove entries. Readers can compare Version between calls to detect a change
 * without diffing the records.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>TTL source of truth; workers/adapters do not perform independent pre-discovery.</summary>
public sealed class InMemoryProviderReadinessStore : IProviderReadinessStore
{
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<string, ProviderReadinessRecord> _records;
    /// <summary>
    /// Change counter, raised with Interlocked and read with Volatile. It only moves forward, and
    /// it does not count a write that left the stored record unchanged.
    /// </summary>
    private long _version;
    public InMemoryProviderReadinessStore(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _records = new(StringComparer.OrdinalIgnoreCase);
    }
    public long Version => Volatile.Read(ref _version);
    public ProviderReadinessRecord? TryGet(string providerName, TimeSpan? maxAge = null)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return null;
        if (!_records.TryGetValue(providerName.Trim(), out var record)) return null;
        // A null, zero or negative maxAge turns off the age check, because the lifted comparison
        // is then false. For example, maxAge 30s and a record observed 45s ago returns null.
        if (maxAge > TimeSpan.Zero && _timeProvider.GetUtcNow().UtcDateTime - record.ObservedAtUtc > maxAge.Value) return null;
        return record;
    }
    public IReadOnlyList<ProviderReadinessRecord> Snapshot(TimeSpan? maxAge = null)
    {
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        var values = new List<ProviderReadinessRecord>(_records.Count);
        foreach (var record in _records.Values)
        {
            if (maxAge > TimeSpan.Zero && now - record.ObservedAtUtc > maxAge.Value) continue; values.Add(record);
        }
        return values;
    }
    public void Record(ProviderReadinessRecord record)
    {
        ArgumentNullException.ThrowIfNull(record); if (string.IsNullOrWhiteSpace(record.ProviderName)) return;
        var normalized = record.ProviderName.Trim();
        // Stamps a copy: a default observation time becomes now, and blank and case-insensitive
        // duplicate model names are dropped. Stored records therefore never hold a null
        // AvailableModels.
        var stamped = record with
        {
            ProviderName = normalized,
            ObservedAtUtc = record.ObservedAtUtc == default ? _timeProvider.GetUtcNow().UtcDateTime : record.ObservedAtUtc,
            AvailableModels = record.AvailableModels?.Where(static m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>()
        };
        var updated = false;
        // The add path always counts as a change. The update path decides further down whether the
        // merged record differs from the existing one.
        _records.AddOrUpdate(normalized, _ => { updated = true; return stamped; }, (_, existing) =>
        {
            // Cancellation is stronger than a stale worker's Healthy observation.
            if (stamped.State == ProviderReadinessState.Healthy && existing.State == ProviderReadinessState.UserCancelled)
                return existing;
            var candidate = stamped;
            // Preserve validated per-process identity when a discovery/invocation
            // response omits optional metadata. Health/auth/reachability remain
            // owned by the new result and cannot be weakened through this merge.
            if (stamped.State == ProviderReadinessState.Healthy && existing.State == ProviderReadinessState.Healthy)
            {
                candidate = stamped with
                {
                    ExecutablePath = string.IsNullOrWhiteSpace(stamped.ExecutablePath) ? existing.ExecutablePath : stamped.ExecutablePath,
                    Version = string.IsNullOrWhiteSpace(stamped.Version) ? existing.Version : stamped.Version,
                    AvailableModels = stamped.AvailableModels.Count > 0 ? stamped.AvailableModels : existing.AvailableModels
                };
            }
            // Only state, path, version and the model list are compared, with models compared in
            // order and ignoring case. A record that differs only in observation time or other
            // fields still replaces the stored one, but Version does not rise.
            updated = existing.State != candidate.State ||
                !string.Equals(existing.ExecutablePath, candidate.ExecutablePath, StringComparison.Ordinal) ||
                !string.Equals(existing.Version, candidate.Version, StringComparison.Ordinal) ||
                !existing.AvailableModels.SequenceEqual(candidate.AvailableModels, StringComparer.OrdinalIgnoreCase);
            return candidate;
        });
        if (updated) Interlocked.Increment(ref _version);
    }
    public void Invalidate(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName)) return;
        if (_records.TryRemove(providerName.Trim(), out _)) Interlocked.Increment(ref _version);
    }
    public void InvalidateAll()
    {
        // Returning early on an empty store keeps Version unchanged when nothing was removed.
        if (_records.IsEmpty) return;
        _records.Clear(); Interlocked.Increment(ref _version);
    }
}
