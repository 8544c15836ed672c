/*
 * Keeps at most one routing snapshot per key in a concurrent dictionary, stamping each with a
 * store-wide publication version and the injected clock's UTC time. Publishing to a new key when
 * the cap is reached first evicts the entry with the oldest publish time; replacing an existing
 * key never evicts. Readers get null unless the key, any required readiness version and any
 * maximum age all match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Process-local, monotonically versioned routing snapshot store, read by snapshot key.
/// </summary>
public sealed class InMemoryModelScoutRoutingSnapshotStore : IModelScoutRoutingSnapshotStore
{
    private readonly TimeProvider _timeProvider;
    private readonly int _maxEntries;
    private readonly ConcurrentDictionary<string, ModelScoutRoutingSnapshot> _snapshots;
    /// <summary>
    /// Every Publish and every Invalidate that actually removes something increments this counter,
    /// so Version moves whenever the stored set changes.
    /// </summary>
    private long _version;

    public InMemoryModelScoutRoutingSnapshotStore(TimeProvider? timeProvider = null, int maxEntries = 64)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The cap never drops below four: a maxEntries of 0 or 2 both give 4.
        _maxEntries = Math.Max(4, maxEntries);
        _snapshots = new ConcurrentDictionary<string, ModelScoutRoutingSnapshot>(StringComparer.Ordinal);
    }

    public long Version => Volatile.Read(ref _version);

    public ModelScoutRoutingSnapshot? TryGetCurrent(
        string snapshotKey,
        TimeSpan? maxAge = null,
        long? requiredReadinessVersion = null)
    {
        if (string.IsNullOrWhiteSpace(snapshotKey))
            return null;
        if (!_snapshots.TryGetValue(snapshotKey, out var snapshot))
            return null;
        // The readiness version must match exactly, so a newer readiness version is rejected as
        // well.
        if (requiredReadinessVersion is { } requiredVersion && snapshot.ReadinessVersion != requiredVersion)
            return null;
        // A zero or negative maxAge disables the age check.
        if (maxAge is { } maximumAge && maximumAge > TimeSpan.Zero
            && _timeProvider.GetUtcNow().UtcDateTime - snapshot.PublishedAtUtc > maximumAge)
            return null;

        return snapshot;
    }

    public ModelScoutRoutingSnapshot Publish(
        string snapshotKey,
        IReadOnlyList<ModelScoutCandidate> candidates,
        long readinessVersion = 0,
        string source = "refresh")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotKey);
        ArgumentNullException.ThrowIfNull(candidates);

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        var publicationVersion = Interlocked.Increment(ref _version);
        // Copying into an array keeps later additions or removals on the caller's list out of the
        // published snapshot.
        var immutableCandidates = candidates.ToArray();
        var normalizedSource = string.IsNullOrWhiteSpace(source) ? "refresh" : source.Trim();
        var snapshot = new ModelScoutRoutingSnapshot(
            snapshotKey,
            publicationVersion,
            readinessVersion,
            now,
            immutableCandidates,
            normalizedSource);

        if (!_snapshots.ContainsKey(snapshotKey) && _snapshots.Count >= _maxEntries)
        {
            var oldest = _snapshots.OrderBy(pair => pair.Value.PublishedAtUtc).FirstOrDefault();
            // FirstOrDefault on an empty dictionary yields a pair with a null key, which is
            // skipped here.
            if (!string.IsNullOrEmpty(oldest.Key))
                _snapshots.TryRemove(oldest.Key, out _);
        }

        _snapshots[snapshotKey] = snapshot;
        return snapshot;
    }

    public void Invalidate(string? snapshotKey = null)
    {
        if (string.IsNullOrWhiteSpace(snapshotKey))
        {
            if (!_snapshots.IsEmpty)
            {
                _snapshots.Clear();
                // Clearing an already empty store leaves Version unchanged.
                Interlocked.Increment(ref _version);
            }

            return;
        }

        if (_snapshots.TryRemove(snapshotKey, out _))
            Interlocked.Increment(ref _version);
    }
}
