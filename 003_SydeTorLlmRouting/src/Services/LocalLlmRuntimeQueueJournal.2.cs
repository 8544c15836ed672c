/*
 * Publishes one small JSON row per waiting or running local LLM request into a directory derived
 * from the key, so every process using the same key sees a shared queue. Begin creates an Entry,
 * which registers itself in _entries and starts a background loop that rewrites its row every
 * second until Dispose stops the loop and deletes the file. Read merges this process's live
 * entries with other processes' row files. It deletes rows whose process has gone and flags
 * anything it cannot verify as incomplete. ReadServiceHistory and RecordService keep a bounded map
 * from owner key to last-served sequence in a separate file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Processes;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Publishes bounded observation metadata for one workstation queue.
/// </summary>
internal sealed class LocalLlmRuntimeQueueJournal
{
    /// <summary>
    /// Rows whose UpdatedUtc lies more than 15 s from now in either direction are not trusted.
    /// Writers refresh every second, so a live row is normally about 1 s old.
    /// </summary>
    internal static readonly TimeSpan Freshness = TimeSpan.FromSeconds(15);

    private const int MaximumOwnerKeyLength = 4096;
    private const long MaximumHistoryBytes = 16L * 1024 * 1024;

    private readonly string _directory;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Captured once per journal and may be null, in which case Entry falls back to
    /// Environment.ProcessId and DateTime.MinValue.
    /// </summary>
    private readonly ExactProcessIdentity? _process = ExactProcessIdentityInspector.CaptureCurrent();
    /// <summary>
    /// This process's live entries, keyed by row Id. Read takes them from memory and skips files
    /// with the same Id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new();
    /// <summary>
    /// Kept in a subdirectory so the top-level "*.json" scan in Read never mistakes it for a queue
    /// row.
    /// </summary>
    private string HistoryPath => Path.Combine(_directory, "scheduler", "service.json");
    internal string DeviceLeasePath => Path.Combine(_directory, "device.lock");

    public LocalLlmRuntimeQueueJournal(string key, string? directory = null, Func<DateTimeOffset>? now = null)
    {
        // The SHA-256 hex name is always 64 characters, so any key, including one with path
        // characters, maps to one directory that every process using that key shares.
        var namespaceName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        _directory = Path.Combine(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SydeTor", "local-runtime-queue"), namespaceName);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public Entry Begin(LocalLlmRuntimeRequest request) => new(this, request, LocalLlmRuntimeOwnerScope.Current);

    public LocalLlmRuntimeQueueSnapshot Read()
    {
        // Entry.Read returns null once disposed, and OfType drops those nulls.
        var rows = _entries.Values.Select(static entry => entry.Read()).OfType<LocalLlmRuntimeQueueItem>().ToList();
        var incomplete = false;
        try
        {
            if (!Directory.Exists(_directory)) return new LocalLlmRuntimeQueueSnapshot(rows, incomplete);
            // Own entries count toward the cap. Once 256 rows are held, the next file marks the
            // snapshot incomplete and ends the scan.
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json").Take(257))
            {
                if (rows.Count == 256) { incomplete = true; break; }
                try
                {
                    // Size is checked before parsing, using the same 16 KiB bound the writer
                    // enforces.
                    if (new FileInfo(file).Length > 16 * 1024) { incomplete = true; continue; }
                    var row = AtomicJsonFile.Read<LocalLlmRuntimeQueueItem>(file);
                    // The Id must match the file name, so one file cannot stand in for another
                    // row.
                    if (row is not { SchemaVersion: >= 1 and <= 2 }
                        || !Enum.IsDefined(row.Phase) || !Enum.IsDefined(row.SchedulingClass)
                        || LocalLlmFairScheduler.OwnerKey(row).Length > MaximumOwnerKeyLength
                        || row.Id + ".json" != Path.GetFileName(file))
                    {
                        incomplete = true;
                        continue;
                    }
                    if (row.SchemaVersion == 1)
                    {
                        // Schema 1 predates durable owners.  Its owner also cannot
                        // distinguish an explicit zero from the old class default.
                        incomplete = true;
                    }
                    if (_entries.ContainsKey(row.Id)) continue;
                    using var process = ExactProcessIdentityInspector.InspectInstance(
                        new ExactProcessInstanceIdentity(row.ProcessId, row.ProcessStartedUtc));
                    // Missing, or a PID now belonging to a process with a different start time,
                    // means the owner is gone and the row is stale. Any state other than Current
                    // is treated as unverifiable.
                    if (process.State is ExactProcessInspectionState.Missing or ExactProcessInspectionState.IdentityMismatch)
                    {
                        File.Delete(file);
                        continue;
                    }
                    if (process.State != ExactProcessInspectionState.Current) { incomplete = true; continue; }
                    var age = _now() - row.UpdatedUtc;
                    // Example: a row last updated 20 s ago gives an age of 20 s, which exceeds 15
                    // s, so it is left out and marked incomplete.
                    if (age < -Freshness || age > Freshness) { incomplete = true; continue; }
                    rows.Add(row);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
                {
                    // A single junk file must not blind the others.
                    incomplete = true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { incomplete = true; }
        // Running (Actual) requests come first, then interactive ones, then the oldest queued.
        return new LocalLlmRuntimeQueueSnapshot(rows
            .OrderBy(static x => x.Phase == LocalLlmRuntimeQueuePhase.Actual ? 0 : 1)
            .ThenBy(static x => x.Interactivity == LlmInteractivity.Interactive ? 0 : 1)
            .ThenBy(static x => x.QueuedUtc).ToArray(), incomplete);
    }

    /// <summary>
    /// Durable, device-local service order for one finite queue.
    /// </summary>
    internal Dictionary<string, long> ReadServiceHistory()
    {
        if (!File.Exists(HistoryPath)) return new Dictionary<string, long>(StringComparer.Ordinal);
        if (new FileInfo(HistoryPath).Length > MaximumHistoryBytes)
            throw new InvalidDataException("Local AI scheduling history exceeds its bounded size.");
        var state = AtomicJsonFile.Read<ServiceHistory>(HistoryPath)
                    ?? throw new InvalidDataException("Local AI scheduling history is unreadable.");
        // Every value must lie between 0 and Sequence, and at most 512 owners are allowed.
        if (state.Schema != 1 || state.Sequence < 0 || state.LastServed is null || state.LastServed.Count > 512
            || state.LastServed.Any(x => x.Key.Length > MaximumOwnerKeyLength || x.Value < 0 || x.Value > state.Sequence))
            throw new InvalidDataException("Local AI scheduling history is invalid.");
        return new Dictionary<string, long>(state.LastServed, StringComparer.Ordinal);
    }

    internal void RecordService(LocalLlmRuntimeQueueItem row)
    {
        var owner = LocalLlmFairScheduler.OwnerKey(row);
        if (owner.Length > MaximumOwnerKeyLength)
            throw new InvalidDataException("Local AI scheduling owner exceeds its bounded size.");
        var existing = ReadServiceHistory();
        // The current sequence is taken as the largest stored value. For example, {a:3, b:7} gives
        // 7, and this owner is recorded as 8.
        var sequence = existing.Count == 0 ? 0L : existing.Values.Max();
        // Renumbers owners 1..n in their existing order. For example, {a:5, b:long.MaxValue}
        // becomes {a:1, b:2}, so the sequence is 2 and this owner gets 3.
        if (sequence == long.MaxValue)
        {
            // Recompact the namespace instead of letting a long-lived daemon fail to record service.
            existing = existing.OrderBy(static x => x.Value).ToArray()
                .Select(static (x, index) => (x.Key, Sequence: index + 1L)).ToDictionary(x => x.Key, x => x.Sequence, StringComparer.Ordinal);
            sequence = existing.Count;
        }
        existing[owner] = sequence + 1;
        // Only the 512 most recently served owners are kept, so older ones drop out.
        var state = new ServiceHistory(1, sequence + 1,
            existing.OrderByDescending(static x => x.Value).Take(512).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal));
        AtomicJsonFile.Write(HistoryPath, state);
    }

    /// <summary>
    /// One request's published row. It is created by Begin and heartbeats its file in the
    /// background until Dispose.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        private readonly LocalLlmRuntimeQueueJournal _journal;
        private readonly object _gate = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _writer;
        private readonly TaskCompletionSource<bool> _published =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Guarded by _gate and always replaced whole through with, never mutated in place.
        /// </summary>
        private LocalLlmRuntimeQueueItem _row;
        private bool _disposed;

        internal Entry(LocalLlmRuntimeQueueJournal journal, LocalLlmRuntimeRequest request, string owner)
        {
            _journal = journal;
            var now = journal._now();
            _row = new LocalLlmRuntimeQueueItem(
                Guid.NewGuid().ToString("N"), journal._process?.ProcessId ?? Environment.ProcessId,
                journal._process?.StartedAtUtc ?? DateTime.MinValue,
                LocalLlmRuntimeOwnerScope.CurrentApplication
                    ?? Path.GetFileNameWithoutExtension(journal._process?.ExecutablePath ?? "Local AI app").Replace('.', ' '),
                owner, request.ProviderName, request.Model, request.WorkloadKind, request.Interactivity,
                request.Context?.Workload ?? LlmWorkloadKind.Default, LocalLlmRuntimeQueuePhase.WaitingForActual, now, now, now)
            { SchedulingClass = request.SchedulingClass, SchedulingOwnerId = LocalLlmRuntimeOwnerScope.CurrentSchedulingOwner };
            // The check runs before registration and before the writer starts, so an oversized
            // owner is never published. _stop is disposed here because no writer will dispose it.
            if (LocalLlmFairScheduler.OwnerKey(_row).Length > MaximumOwnerKeyLength)
            {
                _stop.Dispose();
                throw new LocalLlmRuntimeBusyException(
                    "Local AI queue owner metadata exceeds its bounded size. No prompt was sent for this attempt.");
            }
            journal._entries.TryAdd(_row.Id, this);
            // Runs in the background; the outcome of its first write is reported through
            // _published.
            _writer = Task.Run(WriteLoopAsync);
        }

        public LocalLlmRuntimeQueueItem? Read()
        {
            lock (_gate)
            {
                if (_disposed) return null;
                // Returns a copy so callers cannot alter _row. UpdatedUtc is set to now because an
                // undisposed in-process entry is live by definition.
                var row = _row with { };
                row.UpdatedUtc = _journal._now();
                return row;
            }
        }

        /// <summary>
        /// Lets a caller wait after Dispose until the row file has been deleted.
        /// </summary>
        internal Task Completion => _writer;

        /// <summary>
        /// Prevents a conflict or lease wait from starting before the first queue row has been durably
        /// published.
        /// </summary>
        internal async Task WaitUntilPublishedAsync(CancellationToken ct)
        {
            // Only the first outcome counts. If the first write failed, or the loop stopped before
            // any write, this throws even if a later write would succeed.
            if (!await _published.Task.WaitAsync(ct).ConfigureAwait(false))
            {
                throw new LocalLlmRuntimeBusyException(
                    "Local AI could not publish its waiting request. No prompt was sent for this attempt.");
            }
        }

        public void SetPhase(LocalLlmRuntimeQueuePhase phase)
        {
            lock (_gate)
            {
                if (!_disposed)
                {
                    // Entering Actual clears the admission deadline, while other phases keep it.
                    _row = _row with
                    {
                        Phase = phase, PhaseStartedUtc = _journal._now(),
                        AdmissionDeadlineUtc = phase == LocalLlmRuntimeQueuePhase.Actual ? null : _row.AdmissionDeadlineUtc
                    };
                }
            }
        }

        public void SetDeadline(DateTimeOffset deadline)
        {
            lock (_gate) { if (!_disposed) _row = _row with { AdmissionDeadlineUtc = deadline }; }
        }

        private async Task WriteLoopAsync()
        {
            var path = Path.Combine(_journal._directory, _row.Id + ".json");
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    LocalLlmRuntimeQueueItem row;
                    // The row is snapshotted under the lock, and serialisation and I/O run outside
                    // it, so SetPhase and Read are never blocked on the disk.
                    lock (_gate) row = _row with { UpdatedUtc = _journal._now() };
                    try
                    {
                        // Bounded rows bound the whole queue while preserving one
                        // atomic replace per row.  An oversized checkpoint is skipped
                        // rather than allowed to fill a workstation directory.
                        if (JsonSerializer.SerializeToUtf8Bytes(row).Length > 16 * 1024)
                            throw new IOException("Local AI queue metadata exceeds its bounded row size.");
                        AtomicJsonFile.Write(path, row);
                        _published.TrySetResult(true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _published.TrySetResult(false);
                    }
                    // The one-second heartbeat keeps the row well inside the 15 s Freshness
                    // window.
                    await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            finally
            {
                // Guarantees WaitUntilPublishedAsync never hangs when the entry stops before its
                // first write.
                _published.TrySetResult(false);
                // If deletion fails, other readers mark the leftover row incomplete once it goes
                // stale, and delete it after this process exits.
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Disposed here, not in Dispose, because the loop may still be using the token
                // after Cancel.
                _stop.Dispose();
            }
        }

        /// <summary>
        /// Idempotent. Removal from _entries stops Read listing the entry at once, while the file
        /// is deleted asynchronously by the writer.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _journal._entries.TryRemove(_row.Id, out _);
                _stop.Cancel();
            }
        }
    }

    /// <summary>
    /// Persisted shape of the service history file. Schema must be 1, and Sequence is the highest
    /// value issued.
    /// </summary>
    private sealed record ServiceHistory(
        int Schema,
        long Sequence,
        Dictionary<string, long> LastServed);
}
