/*
 * Publishes, checks and clears a per-workload JSON marker file that tells other processes on the
 * host that foreground work is pending. Raise stamps the marker with the normalized key, the clock
 * time and its own process id. IsPending treats a marker as live only while its age stays inside
 * TimeToLive, and it deletes expired or unreadable markers as it checks them.
 * WaitWhilePendingAsync polls IsPending against a deadline. Every file error is swallowed, so a
 * broken marker reads as not pending.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// A host-local durable readiness sentinel shared by single-flight workloads.
/// It is intentionally small and best-effort: losing it can only allow the
/// already-safe optional work to retry later, while its time bound prevents a
/// crashed publisher from deferring background cleanup indefinitely.
/// </summary>
public sealed class ForegroundWorkPendingSignal
{
    public static TimeSpan DefaultTimeToLive { get; } = TimeSpan.FromSeconds(30);

    public static ForegroundWorkPendingSignal Default { get; } = new();

    private const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _directory;
    private readonly Func<DateTime> _utcNow;

    public ForegroundWorkPendingSignal(
        string? directory = null,
        TimeSpan? timeToLive = null,
        Func<DateTime>? utcNow = null)
    {
        // A null, empty or whitespace directory falls back to one shared folder under the temp
        // path, so all default-built instances on a host see the same markers.
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Path.GetTempPath(), "SydeTor", "foreground-pending")
            : directory;
        // A null, zero or negative time-to-live falls back to DefaultTimeToLive, because a lifted
        // comparison with null is false.
        TimeToLive = timeToLive > TimeSpan.Zero ? timeToLive.Value : DefaultTimeToLive;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public TimeSpan TimeToLive { get; }

    public void Raise(string workloadKey)
    {
        try
        {
            // The file name and the stored key come from the same normalization, so keys that
            // normalize alike share one marker.
            AtomicJsonFile.Write(GetSentinelPath(workloadKey), new PendingSentinel
            {
                WorkloadKey = ChildProcessLifetimeContainment.NormalizeWorkloadKey(workloadKey),
                RaisedAtUtc = _utcNow(),
                RaisedByProcessId = Environment.ProcessId,
            }, JsonOptions);
        }
        catch
        {
            // Signalling is advisory. An already-present valid sentinel remains
            // the useful state when two processes race to publish.
        }
    }

    public void Clear(string workloadKey)
    {
        var path = GetSentinelPath(workloadKey);
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // A concurrent transition may win; the time bound repairs a stale
            // sentinel left behind by a crash.
        }
    }

    public bool IsPending(string workloadKey)
    {
        var path = GetSentinelPath(workloadKey);
        try
        {
            if (!File.Exists(path)) return false;

            var raisedAt = ReadRaisedAtUtc(path);
            if (raisedAt is null)
            {
                TryDelete(path);
                return false;
            }

            // Age is bounded on both sides. With a 30 s TimeToLive, a marker raised 10 s ago is
            // pending and one raised 30 s ago has expired. One stamped 40 s in the future (age −40
            // s) is also treated as stale and deleted.
            var age = _utcNow() - raisedAt.Value;
            if (age >= TimeToLive || age <= -TimeToLive)
            {
                TryDelete(path);
                return false;
            }

            return true;
        }
        catch
        {
            // An unreadable optimisation hint must never delay the workload it
            // is trying to protect.
            return false;
        }
    }

    public async Task<bool> WaitWhilePendingAsync(
        string workloadKey,
        TimeSpan maximumWait,
        CancellationToken ct = default,
        TimeSpan? pollInterval = null)
    {
        var poll = pollInterval > TimeSpan.Zero ? pollInterval.Value : TimeSpan.FromMilliseconds(250);
        var deadline = _utcNow() + maximumWait;
        // Pending state is checked before the deadline. An absent marker returns true at once,
        // even with a zero or negative maximumWait, and a marker still present at the deadline
        // returns false. Cancellation surfaces as the exception thrown by Task.Delay.
        while (IsPending(workloadKey))
        {
            if (_utcNow() >= deadline) return false;
            await Task.Delay(poll, ct).ConfigureAwait(false);
        }

        return true;
    }

    private string GetSentinelPath(string workloadKey)
    {
        var normalized = ChildProcessLifetimeContainment.NormalizeWorkloadKey(workloadKey);
        return Path.Combine(_directory, normalized + ".pending.json");
    }

    private static DateTime? ReadRaisedAtUtc(string path)
    {
        // A payload is used only when its schema version is current and its time is after the Unix
        // epoch. Because SchemaVersion starts at the current value, a payload that omits the field
        // also passes.
        if (AtomicJsonFile.TryRead<PendingSentinel>(path, out var sentinel, JsonOptions)
            && sentinel is { SchemaVersion: CurrentSchemaVersion }
            && sentinel.RaisedAtUtc > DateTime.UnixEpoch)
        {
            return sentinel.RaisedAtUtc;
        }

        // Accept an external shell/runtime pending-file producer without
        // requiring its payload. Producers must still leave freshness in the
        // file modification time.
        try
        {
            // The epoch check also rejects the placeholder time reported for a file that no longer
            // exists.
            var lastWriteUtc = File.GetLastWriteTimeUtc(path);
            return lastWriteUtc > DateTime.UnixEpoch ? lastWriteUtc : null;
        }
        catch
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marker payload. A RaisedAtUtc left at its default value fails the epoch check, which sends
    /// readers to the file modification time instead.
    /// </summary>
    private sealed class PendingSentinel
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string WorkloadKey { get; set; } = string.Empty;
        public DateTime RaisedAtUtc { get; set; }
        public int RaisedByProcessId { get; set; }
    }
}
