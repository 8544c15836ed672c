/*
 * Stores each scheduled tool operation as a protected JSON record in a turn subdirectory of the
 * root. The subdirectory is named by a truncated SHA-256 of profile, conversation and turn, and
 * the record file by the hash of the operation id, with its arguments file beside it. Writes hold
 * a per-operation lock file and go through an atomic scratch-then-move; reads unprotect the text
 * and check the schema version and hash format. AcquireProfileLeaseAsync serializes tool batches
 * in three layers: a file ticket queue ordered by tier and timestamp, an in-process semaphore per
 * lock directory, then an exclusive lock file. Flat legacy records in the root move into turn
 * directories when read, and PruneAsync migrates all of them under that lease before deleting
 * turns whose records all finished before a cutoff.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class FileScheduledToolStore(
    string directory,
    IToolJournalProtector protector,
    string? executionLockDirectory = null,
    ILogger? logger = null,
    bool userInitiated = false) : IScheduledToolStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; every serialize and
    /// deserialize uses these same options, so records round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Process-wide set of roots already warned about, so each journal root logs its unreadable
    /// summary at most once per process, across all store instances.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedUnreadable = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object HostGatesLock = new();
    /// <summary>
    /// Keyed by the full lock directory path; on Windows the comparison ignores case, so two
    /// spellings of one folder share a single gate.
    /// </summary>
    private static readonly Dictionary<string, HostGate> HostGates = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private const int TurnDirectoryNameLength = 32; // High-entropy value, not a cryptographic commitment.
    private readonly string _root = Path.GetFullPath(directory);
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters; ValidHash checks
    /// exactly this shape.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    private static string RecordName(string operation) => Hash(operation) + ".json";

    private string LegacyPathFor(string operation) => Path.Combine(_root, RecordName(operation));

    /// <summary>
    /// Hashing the three parts as a JSON array keeps their boundaries distinct, so ("a","bc") and
    /// ("ab","c") land in different directories; the hex is cut to 32 characters, which
    /// IsTurnDirectory expects.
    /// </summary>
    private string TurnDirectory(ToolScheduleIdentity identity) => Path.Combine(_root,
        Hash(JsonSerializer.Serialize(new[] { identity.Profile, identity.Conversation, identity.Turn }))[..TurnDirectoryNameLength]);

    private string PathFor(ToolScheduleIdentity identity, string operation) => Path.Combine(TurnDirectory(identity), RecordName(operation));

    /// <summary>
    /// The profile argument is unused; every caller sharing a lock directory joins the same queue
    /// and gate.
    /// </summary>
    public async Task<IAsyncDisposable> AcquireProfileLeaseAsync(string profile, CancellationToken ct)
    {
        var lockDirectory = executionLockDirectory ?? _root;
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(lockDirectory));
        HostGate gate;
        lock (HostGatesLock)
        {
            // The reference is taken under the lock before any await, so ForgetHostGate cannot
            // dispose this semaphore while the caller still waits on it.
            if (!HostGates.TryGetValue(key, out gate!)) HostGates[key] = gate = new();
            gate.References++;
        }
        var completed = false;
        HostTicket? ticket = null;
        try
        {
            // Order of acquisition is ticket turn, then in-process semaphore, then the host lock
            // file; HostLease releases them in reverse.
            ticket = HostTicket.Create(key, userInitiated);
            await ticket.WaitForTurnAsync(ct);
            await gate.Semaphore.WaitAsync(ct);
            // Marks only that the semaphore is held, so the catch releases it if LockAsync fails
            // afterwards.
            completed = true;
            var file = await LockAsync("host-tool-batch", ct, executionLockDirectory);
            return new HostLease(file, ticket, key, gate);
        }
        catch (Exception ex)
        {
            // On failure the ticket file is deleted, the semaphore is released if taken and the
            // gate reference dropped, then the original exception is rethrown with its stack trace
            // kept.
            try
            {
                if (ticket is not null) await ticket.DisposeAsync();
            }
            finally
            {
                if (completed) gate.Semaphore.Release();
                ForgetHostGate(key, gate);
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
    }

    private static void ForgetHostGate(string key, HostGate gate)
    {
        lock (HostGatesLock)
        {
            // Only the last reference removes and disposes the gate; the next caller creates a
            // fresh one.
            if (--gate.References != 0) return;
            HostGates.Remove(key);
            gate.Semaphore.Dispose();
        }
    }

    private sealed class HostGate
    {
        internal int References;
        /// <summary>
        /// One batch at a time per lock directory inside this process; tickets and the lock file
        /// extend that across processes.
        /// </summary>
        internal readonly SemaphoreSlim Semaphore = new(1, 1);
    }

    private sealed class HostTicket(string path, FileStream file) : IAsyncDisposable
    {
        internal static HostTicket Create(string root, bool userInitiated)
        {
            var queue = Path.Combine(root, "host-batch-queue");
            Directory.CreateDirectory(queue);
            // Tier 0 for user requests sorts before tier 1 under ordinal order, then the timestamp
            // as 16 uppercase hex digits keeps lexical order equal to numeric order, and the GUID
            // breaks ties; the resulting name is 51 characters.
            var tier = userInitiated ? 0 : 1;
            var ticketPath = Path.Combine(queue, $"{tier}-{Stopwatch.GetTimestamp():X16}-{Guid.NewGuid():N}.ticket");
            // CreateNew with FileShare.None holds the ticket open exclusively while its owner
            // lives; waiters rely on that open handle to tell a live ticket from an abandoned one.
            return new(ticketPath, new(ticketPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None));
        }
        internal async Task WaitForTurnAsync(CancellationToken ct)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var root = Path.GetDirectoryName(path)!;
                var blocked = false;
                // Each pass walks the tickets ordered ahead of this one; any that opens
                // exclusively has no live holder and is deleted, while one still held sets blocked
                // and the pass is retried after 25 ms.
                foreach (var candidate in Directory.EnumerateFiles(root, "*.ticket").Where(IsTicket).OrderBy(OrderKey, StringComparer.Ordinal))
                {
                    if (candidate == path) break;
                    try { using (new FileStream(candidate, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Delete(candidate); }
                    catch (IOException)
                    {
                        // The ticket vanished between listing and opening, so its owner has
                        // finished and it no longer blocks.
                        if (!File.Exists(candidate)) continue;
                        blocked = true; break;
                    }
                }
                if (!blocked) return; await Task.Delay(25, ct);
            }
        }
        private static bool IsTicket(string candidate)
        {
            var name = Path.GetFileNameWithoutExtension(candidate);
            // Untiered names are 49 characters (16 hex, '-', 32-hex GUID); tiered names add a "0-"
            // or "1-" prefix for 51, and the offset skips that prefix so the same checks apply.
            var offset = name.Length == 51 ? 2 : 0;
            if (name.Length != 49 && !(name.Length == 51 && (name[0] is '0' or '1') && name[1] == '-')) return false;
            return name[offset + 16] == '-'
                && name.Substring(offset, 16).All(char.IsAsciiHexDigit)
                && Guid.TryParseExact(name.AsSpan(offset + 17), "N", out _);
        }
        private static string OrderKey(string candidate)
        {
            var name = Path.GetFileNameWithoutExtension(candidate);
            // Untiered names get a "1-" prefix so they queue among non-user tickets in timestamp
            // order.
            return name.Length == 49 ? "1-" + name : name;
        }
        public async ValueTask DisposeAsync()
        {
            // Exchange makes disposal run once: a second call finds null and returns without
            // touching the file.
            var ownedFile = Interlocked.Exchange(ref file, null);
            if (ownedFile is null) return;
            // The handle is closed first, and deleting the ticket file is attempted even if closing
            // throws; a waiter that opened the closed ticket in between deletes it itself.
            try { await ownedFile.DisposeAsync(); }
            finally
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
        }
    }

    private sealed class HostLease(
        FileStream file,
        HostTicket ticket,
        string key,
        HostGate gate) : IAsyncDisposable
    {
        /// <summary>
        /// Nested finally blocks make the lock file close, the ticket delete, the semaphore release
        /// and the gate release each run even if an earlier step throws; a repeated dispose does
        /// nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var ownedFile = Interlocked.Exchange(ref file, null);
            if (ownedFile is null) return;
            try { await ownedFile.DisposeAsync(); }
            finally
            {
                try
                {
                    await ticket.DisposeAsync();
                }
                finally
                {
                    gate.Semaphore.Release();
                    ForgetHostGate(key, gate);
                }
            }
        }
    }

    private async Task<ScheduledToolRecord?> ReadRecordAsync(
        ToolScheduleIdentity identity, string operationId, CancellationToken ct)
    {
        var path = PathFor(identity, operationId);
        // With no per-turn file, a flat legacy record in the root is read and moved into its turn
        // directory, so later reads take the new path.
        if (!File.Exists(path))
        {
            var legacy = LegacyPathFor(operationId);
            if (!File.Exists(legacy)) return null;
            var migrated = await ReadFileAsync(legacy, ct);
            // The stored OperationId must equal the requested one; a file holding another
            // operation's record is rejected rather than returned.
            if (migrated.OperationId != operationId) throw new InvalidDataException("Invalid tool journal identity/version.");
            MoveLegacyRecord(legacy, migrated);
            return migrated;
        }
        var record = await ReadFileAsync(path, ct);
        if (record.OperationId != operationId) throw new InvalidDataException("Invalid tool journal identity/version.");
        return record;
    }

    private async Task<ScheduledToolRecord> ReadFileAsync(string path, CancellationToken ct) => DeserializeRecord(protector.Unprotect(await File.ReadAllTextAsync(path, ct)));

    private static ScheduledToolRecord DeserializeRecord(string clear)
    {
        var record = JsonSerializer.Deserialize<ScheduledToolRecord>(clear, Json)
                     ?? throw new InvalidDataException("Empty tool journal record.");
        // Only schema version 1 is accepted, and ArgumentsReference must have the Hash shape of 64
        // hex characters.
        if (record.SchemaVersion != 1 || !ValidHash(record.ArgumentsReference))
            throw new InvalidDataException("Unsupported tool journal version/reference.");
        return record;
    }

    private async Task<(ScheduledToolRecord? Record, string? ErrorType)> TryReadQuietAsync(
        string path, CancellationToken ct)
    {
        // Per-file blast radius (AI-55): one unparseable, unreadable, or tampered file can
        // never erase its siblings, and OperationCanceledException still wins over all.
        try
        {
            var cipher = await File.ReadAllTextAsync(path, ct);
            // AI-51: a failed AAD/envelope check is reported exactly like corrupt content.
            if (!protector.TryUnprotect(cipher, out var clear) || string.IsNullOrEmpty(clear))
                return (null, nameof(InvalidDataException));
            // DeserializeRecord throws on a bad schema or reference; the catch below turns that
            // into an error type name.
            return (DeserializeRecord(clear), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is kept for the summary, so no record content reaches
            // the log.
            return (null, ex.GetType().Name);
        }
    }

    /// <summary>AI-56: one summary per journal instead of a warning per record.
    /// Intentionally best-effort: racing recoverers may each log once.</summary>
    private void ReportUnreadableSummary(int recordCount, int directoryCount, string? errorType)
    {
        // A zero count logs nothing and leaves the root unmarked, so a later failure can still be
        // reported.
        if (recordCount <= 0) return;
        if (ReportedUnreadable.TryAdd(_root, 0))
            logger?.LogWarning(
                "Skipped {Count} unreadable tool journal record(s) across {DirectoryCount} directory/directories in {Journal} ({ErrorType}); durable records were preserved.",
                recordCount, directoryCount, Path.GetFileName(_root), errorType ?? nameof(Exception));
    }

    private async Task<(int Unreadable, string? FirstErrorType)> ReadReadableAsync(
        string directory, List<ScheduledToolRecord> records, CancellationToken ct)
    {
        if (!Directory.Exists(directory)) return (0, null);
        var unreadableCount = 0;
        string? firstErrorType = null;
        // Only *.json files are records; .arguments, .lock and .tmp files in the same directory
        // are skipped.
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            ct.ThrowIfCancellationRequested();
            var (record, errorType) = await TryReadQuietAsync(path, ct);
            if (record is not null) records.Add(record);
            else
            {
                // Only the first error type is kept, so the summary names one representative
                // failure.
                unreadableCount++; firstErrorType ??= errorType;
            }
        }
        return (unreadableCount, firstErrorType);
    }

    private async Task<(int Unreadable, int UnreadableDirectories, string? FirstErrorType)> MigrateLegacyRecordsAsync(CancellationToken ct)
    {
        var unreadableCount = 0; string? firstErrorType = null;
        // ToArray snapshots the listing because MoveLegacyRecord removes files from the root
        // during the loop.
        foreach (var legacy in Directory.EnumerateFiles(_root, "*.json").ToArray())
        {
            ct.ThrowIfCancellationRequested();
            var (record, errorType) = await TryReadQuietAsync(legacy, ct);
            if (record is not null) MoveLegacyRecord(legacy, record);
            else
            {
                unreadableCount++; firstErrorType ??= errorType;
            }
        }
        // Any unreadable legacy record leaves every root .arguments file in place and counts the
        // root as one unreadable directory.
        if (unreadableCount > 0) return (unreadableCount, 1, firstErrorType);
        // Only delete legacy argument files after every legacy record migrates; scheduled turn files are JSON.
        foreach (var legacyArguments in Directory.EnumerateFiles(_root, "*.arguments").ToArray())
            File.Delete(legacyArguments);
        return (0, 0, null);
    }

    private void MoveLegacyRecord(string legacyPath, ScheduledToolRecord record)
    {
        var turn = TurnDirectory(record.Identity);
        Directory.CreateDirectory(turn);
        var argumentsName = record.ArgumentsReference + ".arguments";
        var legacyArguments = Path.Combine(_root, argumentsName);
        // Arguments are copied, not moved, since identical arguments hash to one reference and
        // several legacy records may share that file; root copies go only once every legacy record
        // has migrated.
        if (File.Exists(legacyArguments)) File.Copy(legacyArguments, Path.Combine(turn, argumentsName), overwrite: true);
        var destination = Path.Combine(turn, Path.GetFileName(legacyPath));
        // When the turn already holds this record, the turn copy is kept and the legacy file is
        // dropped.
        if (File.Exists(destination)) File.Delete(legacyPath); else File.Move(legacyPath, destination);
        // A legacy lock was Hash(operation) + ".lock" in the root, which is exactly the record
        // name with its extension changed.
        var legacyLock = Path.ChangeExtension(legacyPath, ".lock");
        if (File.Exists(legacyLock)) File.Delete(legacyLock);
    }

    private static bool IsTurnDirectory(string path)
    {
        var name = Path.GetFileName(path);
        // Only 32-hex-character names count as turns, so other folders under the root, such as
        // host-batch-queue, are never read or pruned.
        return name.Length == TurnDirectoryNameLength && name.All(char.IsAsciiHexDigit);
    }

    private static bool ValidHash(string hash) => hash.Length == 64 && hash.All(static c => char.IsAsciiHexDigit(c));

    /// <summary>
    /// Holding the exclusively opened FileStream is holding the lock, and disposing it releases it;
    /// the lock file itself stays on disk.
    /// </summary>
    private async Task<FileStream> LockAsync(string operation, CancellationToken ct, string? lockDirectory = null)
    {
        var directory = lockDirectory is null
            ? _root
            : Path.GetFullPath(lockDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Hash(operation) + ".lock");
        var delay = 25;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // OpenOrCreate lets the first caller create the file; while another handle is open
            // this throws IOException and retries with delays of 25, 50, 100 ms and so on, capped
            // at 1000 ms.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException)
            {
                await Task.Delay(delay, ct);
                delay = Math.Min(delay * 2, 1000);
            }
        }
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken ct)
    {
        // A unique scratch name beside the target keeps the move on one volume, so readers see
        // either the whole old file or the whole new one.
        var scratch = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(scratch, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(content), ct);
                // Flushing to disk before the rename keeps a crash from leaving the renamed file
                // without its content.
                stream.Flush(true);
            }
            // After a successful move the scratch path is gone, so the finally only deletes a
            // scratch left by a failed write or move.
            File.Move(scratch, path, overwrite: true);
        }
        finally { if (File.Exists(scratch)) File.Delete(scratch); }
    }

    public async Task<ScheduledToolRecord> RegisterAsync(
        ScheduledToolRecord record, JsonObject arguments, CancellationToken ct)
    {
        var turn = TurnDirectory(record.Identity);
        // The lock file sits in the turn directory under the operation's hash, so RegisterAsync
        // and UpdateAsync on one operation serialize; LockAsync also creates that directory.
        await using var gate = await LockAsync(record.OperationId, ct, turn);
        var existing = await ReadRecordAsync(record.Identity, record.OperationId, ct);
        // Redelivery with the same identity, call, tool and arguments reference returns the stored
        // record unchanged, whatever its state or version; any difference throws.
        if (existing is not null)
        {
            if (existing.Identity != record.Identity || existing.CallId != record.CallId ||
                existing.ToolId != record.ToolId || existing.ArgumentsReference != record.ArgumentsReference)
                throw new InvalidDataException("A tool operation identity was redelivered with different content.");
            return existing;
        }
        var content = arguments.ToJsonString();
        // The reference must equal the hash of the compact ToJsonString text, so callers must
        // compute it from that same output.
        if (Hash(content) != record.ArgumentsReference) throw new InvalidDataException("Tool argument reference mismatch.");
        // Arguments are written before the record, so a record on disk always has its arguments
        // file; a crash in between leaves only an arguments file with no record.
        await WriteAtomicAsync(Path.Combine(turn, record.ArgumentsReference + ".arguments"), protector.Protect(content), ct);
        await WriteAtomicAsync(PathFor(record.Identity, record.OperationId), protector.Protect(JsonSerializer.Serialize(record, Json)), ct);
        return record;
    }

    public async Task<bool> UpdateAsync(ScheduledToolRecord record, long expectedVersion, CancellationToken ct)
    {
        await using var gate = await LockAsync(record.OperationId, ct, TurnDirectory(record.Identity));
        var current = await ReadRecordAsync(record.Identity, record.OperationId, ct);
        // Optimistic concurrency: a missing record or a stale version gives false, not an
        // exception. With version 3 stored, a caller expecting 3 writes version 4, and a second
        // caller also expecting 3 then gets false.
        if (current is null || current.Version != expectedVersion) return false;
        // Queued may go to Running, Failed or Cancelled; Running to Completed, Failed, Uncertain
        // or Cancelled; Uncertain to Completed, Failed or Uncertain again. Completed, Failed and
        // Cancelled accept no transition.
        bool valid = current.State switch
        {
            ScheduledToolState.Queued => record.State is ScheduledToolState.Running or ScheduledToolState.Failed or ScheduledToolState.Cancelled,
            ScheduledToolState.Running => record.State is ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Uncertain or ScheduledToolState.Cancelled,
            ScheduledToolState.Uncertain => record.State is ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Uncertain,
            _ => false
        };
        if (!valid) throw new InvalidOperationException("Invalid scheduled tool lifecycle transition.");
        if (current.Identity != record.Identity || current.ArgumentsReference != record.ArgumentsReference ||
            current.ToolId != record.ToolId || current.CallId != record.CallId)
            throw new InvalidDataException("A journal transition cannot change operation identity.");
        if (!ValidHash(record.ArgumentsReference)) throw new InvalidDataException("Invalid tool argument reference.");
        // The stored version is always expectedVersion + 1, whatever Version the passed record
        // carried.
        await WriteAtomicAsync(PathFor(record.Identity, record.OperationId),
            protector.Protect(JsonSerializer.Serialize(record with { Version = expectedVersion + 1 }, Json)), ct);
        return true;
    }


    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadTurnAsync(ToolScheduleIdentity identity, CancellationToken ct)
    {
        var records = new List<ScheduledToolRecord>();
        var unreadableRecords = 0;
        var unreadableDirectories = 0;
        string? firstErrorType = null;
        // A directory is counted once however many of its files fail.
        async Task Add(string dir)
        {
            var (unreadable, errorType) = await ReadReadableAsync(dir, records, ct);
            if (unreadable > 0) { unreadableRecords += unreadable; unreadableDirectories++; firstErrorType ??= errorType; }
        }
        await Add(TurnDirectory(identity));
        // Unmigrated legacy records may belong to any turn; never let them vanish into one turn's scan.
        await Add(_root);
        // Reports before filtering, so unreadable files anywhere in the scanned directories are
        // counted.
        ReportUnreadableSummary(unreadableRecords, unreadableDirectories, firstErrorType);
        // The filter drops legacy root records of other turns and any other identity that shares a
        // truncated directory name.
        return [.. records.Where(record => record.Identity == identity)];
    }

    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadAllAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_root)) return [];
        var records = new List<ScheduledToolRecord>();
        var unreadableRecords = 0;
        var unreadableDirectories = 0;
        string? firstErrorType = null;
        async Task Add(string dir)
        {
            var (unreadable, errorType) = await ReadReadableAsync(dir, records, ct);
            if (unreadable > 0) { unreadableRecords += unreadable; unreadableDirectories++; firstErrorType ??= errorType; }
        }
        // Reads only 32-hex turn directories plus flat legacy records in the root.
        foreach (var directory in Directory.EnumerateDirectories(_root).Where(IsTurnDirectory)) await Add(directory);
        await Add(_root);
        ReportUnreadableSummary(unreadableRecords, unreadableDirectories, firstErrorType);
        return records;
    }
    public async Task<int> PruneAsync(DateTimeOffset finishedBefore, CancellationToken ct)
    {
        if (!Directory.Exists(_root)) return 0;
        // Cheap checks first, so a journal with nothing old and nothing legacy returns without
        // waiting for the host lease.
        var hasLegacy = Directory.EnumerateFiles(_root, "*.json").Any() || Directory.EnumerateFiles(_root, "*.arguments").Any();
        var candidates =
        Directory.EnumerateDirectories(_root)
                .Where(dir => IsTurnDirectory(dir) && Directory.GetLastWriteTimeUtc(dir) < finishedBefore.UtcDateTime)
                .ToArray();
        if (!hasLegacy && candidates.Length == 0) return 0;
        // Pruning waits behind running batches and holds off new ones that take the lease while it
        // migrates and deletes.
        await using var lease = await AcquireProfileLeaseAsync(string.Empty, ct);
        var (unreadableRecords, unreadableDirectories, firstErrorType) = await MigrateLegacyRecordsAsync(ct);
        var removed = 0;
        // Re-listed after migration, since migration can create or write into turn directories.
        foreach (var turn in Directory.EnumerateDirectories(_root).Where(IsTurnDirectory).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            // A turn is skipped whenever its directory was written at or after the cutoff, even if
            // its records look finished.
            if (Directory.GetLastWriteTimeUtc(turn) >= finishedBefore.UtcDateTime) continue;
            var finished = true; var turnUnreadable = 0;
            foreach (var file in Directory.EnumerateFiles(turn, "*.json"))
            {
                var (record, readError) = await TryReadQuietAsync(file, ct);
                // One unreadable record keeps the whole turn and is counted in the summary.
                if (record is null) { unreadableRecords++; turnUnreadable++; firstErrorType ??= readError; finished = false; break; }
                // The turn is deleted only if every record is Completed, Failed or Cancelled and
                // was updated before the cutoff; a Queued, Running or Uncertain record keeps it.
                if (record.UpdatedAtUtc >= finishedBefore || record.State is not (ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Cancelled))
                {
                    finished = false; break;
                }
            }
            if (turnUnreadable > 0) { unreadableDirectories++; }
            if (!finished) continue;
            // A turn whose deletion fails is not counted and stays on disk for a later prune.
            try { Directory.Delete(turn, recursive: true); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        ReportUnreadableSummary(unreadableRecords, unreadableDirectories, firstErrorType);
        return removed;
    }
}
