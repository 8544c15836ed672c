/*
 * Each Entry publishes one request as a JSON heartbeat file in a per-key directory, rewriting it
 * every second from a background loop until disposal deletes it. Read merges this process's live
 * entries, taken from memory, with disk rows from other processes. It deletes rows whose process
 * is absent or replaced, and flags rows that are oversized, malformed, stale or unverifiable.
 * RecordService and ReadServiceHistory keep a separate history file with a rising per-owner
 * counter, capped at 512 owners.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Processes;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.LlmRouting.Services;

// User-scoped, owner-only operational state only; never a prompt, response, credential or model arena.
internal sealed partial class LocalLlmRuntimeQueueJournal
{
    /// <summary>
    /// Upper bound on the fair-scheduler owner key, enforced when an entry is created, when disk
    /// rows are read and when history is read or recorded.
    /// </summary>
    private const int MaximumOwnerKeyLength = 4096;
    /// <summary>
    /// A history file over 16 MiB is rejected by size before it is parsed.
    /// </summary>
    private const long MaximumHistoryBytes = 16 * 1024 * 1024;
    private readonly string _directory;
    private readonly Func<DateTimeOffset> _now;
    private static JsonSerializerOptions QueueJson => QueueJsonContext.Default.Options;
    /// <summary>
    /// Heartbeats older than this, or stamped further ahead than this, are flagged rather than
    /// shown; the writer refreshes every second, so a live row stays well inside the window.
    /// </summary>
    internal static readonly TimeSpan Freshness = TimeSpan.FromSeconds(15);
    private string HistoryPath => System.IO.Path.Combine(_directory, "scheduler", "service.json");
    internal string DeviceLeasePath => System.IO.Path.Combine(_directory, "device.lock");

    /// <summary>
    /// Captured once per journal; when null, entries fall back to Environment.ProcessId with a
    /// DateTime.MinValue start time.
    /// </summary>
    private readonly SydeTor.Abstractions.Processes.ExactProcessIdentity? _process = SydeTor.Abstractions.Processes.ExactProcessIdentityInspector.CaptureCurrent();
    /// <summary>
    /// This process's live entries keyed by row Id, so Read can show them before their file exists
    /// and skip their disk copies.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    [JsonSerializable(typeof(LocalLlmRuntimeQueueItem))]
    [JsonSerializable(typeof(ServiceHistory))]
    private sealed partial class QueueJsonContext : JsonSerializerContext;
    internal sealed record ServiceHistory(
        int Schema,
        long Sequence,
        Dictionary<string, long> LastServed,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        LocalLlmFairScheduler.EmbeddingBatch? EmbeddingBatch = null);
    public LocalLlmRuntimeQueueJournal(string key, string? directory = null, Func<DateTimeOffset>? now = null)
    {
        // Hashing the key gives each key its own hex-named subdirectory: journals with different
        // keys never see each other's rows, while processes using the same key and root share one
        // queue.
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        // Daemon and desktop must resolve the same OS user data root without an extra shared setting
        // or exposing model/prompt material. Platform conventions:
        // macOS: $HOME/Library/Application Support; Windows: %LOCALAPPDATA%; Linux and other Unix: $HOME/.local/share.
        directory ??= System.IO.Path.Combine(ResolveUserDataRoot(System.OperatingSystem.IsMacOS() || System.OperatingSystem.IsMacCatalyst(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), "SydeTor", "local-runtime-queue");
        _directory = System.IO.Path.Combine(directory, scope);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }
    internal static string ResolveUserDataRoot(bool appleDesktop, string? home, string? localApplicationData)
    {
        var root = appleDesktop ? home : localApplicationData;
        // A missing, blank or relative root throws, so the queue never lands under a path that
        // depends on the working directory.
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Path.IsPathFullyQualified(root)) throw new InvalidOperationException("The OS user data directory is unavailable for shared local AI scheduling.");
        // On Apple desktops Library/Application Support is appended to the home folder; elsewhere
        // the local application data folder is used as is.
        return appleDesktop ? System.IO.Path.Combine(root, "Library", "Application Support") : root;
    }

    public Entry Begin(LocalLlmRuntimeRequest request)
    {
        // The entry registers itself and starts heartbeating in its constructor, so the caller
        // must dispose it to remove the row.
        return new(this, request, LocalLlmRuntimeOwnerScope.Current);
    }

    public LocalLlmRuntimeQueueSnapshot Read()
    {
        // Publish local entries synchronously for immediate desktop feedback. A disk row remains the
        // cross-process delivery mechanism; the matching ID prevents duplicate visible ownership.
        var rows = _entries.Values.Select(x => x.Read()).OfType<LocalLlmRuntimeQueueItem>().ToList();
        // Set when any row is skipped as oversized, invalid, legacy, unverifiable or stale, or
        // when enumeration fails; rows deleted for absent or replaced processes do not set it.
        var orphaned = false;
        try
        {
            // Before the directory exists, only in-memory rows are returned, unsorted.
            if (!Directory.Exists(_directory)) return new(rows, orphaned);
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    // Same 16 KiB ceiling the writer enforces, checked before parsing so an
                    // oversized file is never loaded.
                    if (new FileInfo(file).Length > 16 * 1024)
                    {
                        orphaned = true;
                        continue;
                    }
                    var row = AtomicJsonFile.Read<LocalLlmRuntimeQueueItem>(file, QueueJson);
                    // A row needs a known schema, defined enum values, a bounded owner key and an
                    // Id equal to its file name, so a file copied under another name is rejected.
                    if (row is not { SchemaVersion: 1 or 2 } ||
                        !Enum.IsDefined(row.Phase) ||
                        !Enum.IsDefined(row.SchedulingClass) ||
                        LocalLlmFairScheduler.OwnerKey(row).Length > MaximumOwnerKeyLength ||
                        row.Id + ".json" != Path.GetFileName(file))
                    {
                        orphaned = true;
                        continue;
                    }
                    // Schema 1 must remain readable. It deliberately contains no queue identity, so it
                    // is accepted as evidence for unknown(N-1), never turned into a newly configured app.
                    if (row.SchemaVersion == 1) orphaned = true;
                    // This process's own rows already came from memory, so their disk copy is
                    // skipped to avoid showing them twice.
                    if (_entries.ContainsKey(row.Id)) continue;
                    // Both the process id and the recorded start time are inspected; Absent or
                    // Replaced deletes the file, and any other state short of Verified only flags
                    // the row.
                    using var proof = SydeTor.Abstractions.Processes.ExactProcessIdentityInspector.InspectInstance(new(row.ProcessId, row.ProcessStartedUtc));
                    if (proof.State is SydeTor.Abstractions.Processes.ExactProcessInspectionState.Absent or SydeTor.Abstractions.Processes.ExactProcessInspectionState.Replaced)
                    {
                        File.Delete(file);
                        continue;
                    }
                    if (proof.State != SydeTor.Abstractions.Processes.ExactProcessInspectionState.Verified)
                    {
                        // Security permission hides operational matching evidence. Keep the owner
                        // truthfully opaque.
                        orphaned = true;
                        continue;
                    }
                    // Example: with Freshness at 15 s, a row updated 20 s ago, or stamped 20 s
                    // ahead, is flagged and hidden, but its file stays on disk.
                    var age = _now() - row.UpdatedUtc;
                    if (age < -Freshness || age > Freshness)
                    {
                        // Process identity is stable for overlapped risky work. A long running, quiet
                        // maintenance step must remain visible while its operational heartbeat is fresh.
                        orphaned = true;
                        continue;
                    }
                    rows.Add(row);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { orphaned = true; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { orphaned = true; }
        // Example: a running background row sorts before a waiting interactive one, and two
        // waiting interactive rows sort by earliest QueuedUtc.
        return new(rows.OrderBy(x => x.Phase == LocalLlmRuntimeQueuePhase.Running ? 0 : 1)
            .ThenBy(x => x.Interactivity == LlmInteractivity.Interactive ? 0 : 1)
            .ThenBy(x => x.QueuedUtc).ToArray(), orphaned);
    }
    internal ServiceHistory ReadServiceHistory()
    {
        // A missing file yields an empty history at sequence zero, so the first RecordService
        // numbers from 1.
        if (!File.Exists(HistoryPath)) return new(1, 0, new(StringComparer.Ordinal));
        if (new FileInfo(HistoryPath).Length > MaximumHistoryBytes) throw new InvalidDataException("Local AI scheduling history exceeds its bounded size.");
        var state = AtomicJsonFile.Read<ServiceHistory>(HistoryPath, QueueJson) ?? throw new InvalidDataException("Local AI scheduling history is unreadable.");
        // Validation keeps every stored value between 0 and Sequence and caps owners at the same
        // 512 that RecordService trims to; any violation throws rather than resetting history.
        if (state.Schema != 1 || state.Sequence < 0 || state.LastServed is null || state.LastServed.Count > 512 ||
            state.LastServed.Any(x => x.Key.Length > MaximumOwnerKeyLength || x.Value < 0 || x.Value > state.Sequence))
            throw new InvalidDataException("Local AI scheduling history is invalid.");
        return state;
    }
    internal void RecordService(LocalLlmRuntimeQueueItem row)
    {
        var owner = LocalLlmFairScheduler.OwnerKey(row);
        if (owner.Length > MaximumOwnerKeyLength) throw new InvalidDataException("Local AI scheduling owner exceeds its bounded size.");
        // Invalid or oversized history throws from here, and nothing is written.
        var state = ReadServiceHistory();
        var last = state.LastServed;
        var max = last.Count == 0 ? 0 : last.Values.Max();
        // Before the counter would overflow, owners are renumbered 1..n in their existing order,
        // so relative recency survives; with three owners, the next served owner gets 4.
        if (max == long.MaxValue)
        {
            last = last.OrderBy(x => x.Value).Select((x, index) => new KeyValuePair<string, long>(x.Key, index + 1)).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            max = last.Count;
        }
        // Example: with A at 5 and B at 9, serving C sets C to 10 and Sequence to 10; serving A
        // next moves A to 11, ahead of both.
        last[owner] = max + 1;
        // Only the 512 most recently served owners are kept, so the file stays within what
        // ReadServiceHistory accepts.
        var next = new ServiceHistory(1, max + 1,
            last.OrderByDescending(x => x.Value).Take(512).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            LocalLlmFairScheduler.EmbeddingBatch.Record(state.EmbeddingBatch, row, _now()));
        AtomicJsonFile.Write(HistoryPath, next, QueueJson);
    }
    /// <summary>
    /// One live request: the setters change the row under _gate, Read and the writer loop take
    /// snapshots of it, and the loop deletes the file only after Dispose.
    /// </summary>
    internal sealed class Entry : IDisposable
    {
        private readonly LocalLlmRuntimeQueueJournal _journal;
        private readonly object _gate = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _writer;
        /// <summary>
        /// Settled by the first write attempt or by loop exit: true after a successful write,
        /// otherwise false, with later results ignored.
        /// </summary>
        private readonly TaskCompletionSource<bool> _published = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private LocalLlmRuntimeQueueItem _row;
        private bool _disposed;
        internal Entry(LocalLlmRuntimeQueueJournal journal, LocalLlmRuntimeRequest request, string owner)
        {
            _journal = journal;
            var now = journal._now();
            // The GUID is both the row Id and the file name, which Read requires to match.
            var identity = Guid.NewGuid().ToString("N");
            // Queued, phase-start and update times start equal; without an application name, the
            // executable name is used with dots turned into spaces, so "Foo.Bar.exe" becomes "Foo
            // Bar".
            _row = new(identity, journal._process?.ProcessId ?? Environment.ProcessId, journal._process?.StartedAtUtc ?? DateTime.MinValue,
                LocalLlmRuntimeOwnerScope.CurrentApplication ?? Path.GetFileNameWithoutExtension(journal._process?.ExecutablePath ?? "Local AI app").Replace('.', ' '), owner,
                request.ProviderName, request.Model, request.WorkloadKind, request.Interactivity, request.Context?.Workload ?? LlmWorkloadKind.Unknown,
                LocalLlmRuntimeQueuePhase.Waiting, now, now, now)
            { SchedulingClass = request.SchedulingClass, SchedulingOwnerId = LocalLlmRuntimeOwnerScope.CurrentSchedulingOwner };
            // Enforce the exact persistence invariant for counter-swapping the generic app name and
            // owner identity. The first attempt must fail before the owning work can send a prompt.
            if (LocalLlmFairScheduler.OwnerKey(_row).Length > MaximumOwnerKeyLength)
            {
                // The writer has not started, so the token source is disposed here instead of in
                // the loop's finally block.
                _stop.Dispose();
                throw new LocalLlmRuntimeBusyException("Local AI queue owner metadata exceeds its bounded size. No prompt was sent for this attempt.");
            }
            // Registered before the writer starts, so Read shows the entry immediately, even
            // before its file exists.
            journal._entries.TryAdd(_row.Id, this);
            _writer = Task.Run(WriteLoopAsync);
        }
        public LocalLlmRuntimeQueueItem? Read()
        {
            lock (_gate)
            {
                if (_disposed) return null;
                // A copy stamped with the current time, so in-process readers always see a fresh
                // heartbeat; after Dispose, null lets the journal's Read drop it.
                return _row with { UpdatedUtc = _journal._now() };
            }
        }
        internal Task Completion => _writer;

        /// <summary>
        /// Completes once the first write attempt settles; a failed first write, or disposal before
        /// any write, throws even if later heartbeats succeed, and cancelling ct only abandons the
        /// wait.
        /// </summary>
        internal async Task WaitUntilPublishedAsync(CancellationToken ct)
        {
            // Creating the entry is otherwise asynchronous. Web services may show the additional
            // local-runtime request only after this durable row is known readable.
            if (!await _published.Task.WaitAsync(ct).ConfigureAwait(false))
                throw new LocalLlmRuntimeBusyException("Local AI could not publish its waiting request. No prompt was sent for this attempt.");
        }
        public void SetPhase(LocalLlmRuntimeQueuePhase phase)
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Entering Running clears the admission deadline, any other phase keeps it, and
                // every change restarts the phase clock.
                _row = _row with { Phase = phase, PhaseStartedUtc = _journal._now(), AdmissionDeadlineUtc = phase == LocalLlmRuntimeQueuePhase.Running ? null : _row.AdmissionDeadlineUtc };
            }
        }
        public void SetDeadline(DateTimeOffset deadline)
        {
            lock (_gate)
            {
                if (!_disposed) _row = _row with { AdmissionDeadlineUtc = deadline };
            }
        }
        private async Task WriteLoopAsync()
        {
            var path = Path.Combine(_journal._directory, _row.Id + ".json");
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    LocalLlmRuntimeQueueItem row;
                    // The row is copied under the lock and written outside it, so the setters
                    // never wait on disk I/O.
                    lock (_gate) row = _row with { UpdatedUtc = _journal._now() };
                    try
                    {
                        var serialized = JsonSerializer.SerializeToUtf8Bytes(row, QueueJsonContext.Default.LocalLlmRuntimeQueueItem);
                        // Checking the serialized bytes means a row the reader would reject as
                        // oversized is never written; the exception counts as a failed publish.
                        if (serialized.Length > 16 * 1024) throw new IOException("Local AI queue metadata exceeds its bounded row size.");
                        AtomicJsonFile.Write(path, row, QueueJson);
                        _published.TrySetResult(true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _published.TrySetResult(false); }
                    // A one-second heartbeat, far inside the freshness window; the delay is
                    // cancelled when Dispose ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            finally
            {
                // Releases any waiter if the loop ends before a write succeeded.
                _published.TrySetResult(false);
                // Deleting the file takes the row out of every other process's queue; a leftover
                // file is either deleted by a reader once its process is absent or flagged once it
                // ages past Freshness.
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Reader's freshness lease expires. */ }
                _stop.Dispose();
            }
        }
        public void Dispose()
        {
            lock (_gate)
            {
                // Disposal can run more than once; removal and cancellation happen under the lock
                // the setters take, so no update lands afterwards.
                if (_disposed) return;
                _disposed = true;
                // Hidden from this process's Read at once; other processes still see the file
                // until the writer loop deletes it.
                _journal._entries.TryRemove(_row.Id, out _);
                _stop.Cancel();
            }
        }
    }
}
