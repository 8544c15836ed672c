/*
 * Keeps a durable on-disk journal of scheduled tool calls and makes tool batches on one host run
 * one at a time. Each record is protected, serialized JSON stored under a directory named from a
 * hash of its profile, conversation and turn. Its arguments sit in a sidecar file named by their
 * SHA-256 hash. Records still in the flat root layout are moved into turn directories when read or
 * pruned. Writes take a per-operation lock file and use a scratch-file-then-rename step, and
 * updates are compare-and-swap on the record version.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class FileScheduledToolStore : IScheduledToolStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; every record written
    /// and read here uses these same options, so stored names match on the way back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared by every instance in the process, so a damaged record is warned about once however
    /// many scans touch it; only the keys matter, the byte values are ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedUnreadable =
        new(StringComparer.OrdinalIgnoreCase);
    // The uppercase SHA-256 hexadecimal prefix of a turn identity, kept short
    // so that the directory name stays compact.
    private const int TurnDirectoryNameLength = 32;
    private static readonly object HostGatesLock = new();
    /// <summary>
    /// Keyed by the normalised lock directory, case-insensitively on Windows, so two spellings of
    /// one directory share a semaphore; entries are reference counted under HostGatesLock and
    /// removed when the last user leaves.
    /// </summary>
    private static readonly Dictionary<string, HostGate> HostGates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly string _root;
    private readonly IToolJournalProtector protector;
    /// <summary>
    /// When null, the host lock file and ticket queue live in _root.
    /// </summary>
    private readonly string? executionLockDirectory;
    private readonly Microsoft.Extensions.Logging.ILogger? logger;
    /// <summary>
    /// Sets the urgency digit of host tickets: 0 for user-initiated, 1 for background, so user
    /// tickets sort first.
    /// </summary>
    private readonly bool userInitiated;

    public FileScheduledToolStore(
        string directory,
        IToolJournalProtector protector,
        string? executionLockDirectory = null,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        bool userInitiated = false)
    {
        this.protector = protector;
        this.executionLockDirectory = executionLockDirectory;
        this.logger = logger;
        this.userInitiated = userInitiated;
        // Made absolute once, so turn directories, legacy paths and default lock files all resolve
        // under the same fixed location.
        _root = Path.GetFullPath(directory);
    }

    /// <summary>
    /// Always 64 uppercase hex characters; a caller's argument reference must come from this same
    /// hash over the same JSON text, or RegisterAsync rejects it.
    /// </summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Hashing the operation id gives a fixed-length, filename-safe name for any id string.
    /// </summary>
    private static string RecordName(string operation) => Hash(operation) + ".json";
    private string LegacyPathFor(string operation) => Path.Combine(_root, RecordName(operation));

    private string TurnDirectory(ToolScheduleIdentity identity)
    {
        // Serializing the three fields as a JSON array keeps their boundaries apart, so different
        // splits of the same characters do not produce the same hashed text.
        var turn = JsonSerializer.Serialize(new[] { identity.Profile, identity.Conversation, identity.Turn });
        // Keeps the first 32 of the 64 hex characters; IsTurnDirectory recognises exactly this
        // shape.
        return Path.Combine(_root, Hash(turn)[..TurnDirectoryNameLength]);
    }

    private string PathFor(ToolScheduleIdentity identity, string operation)
        => Path.Combine(TurnDirectory(identity), RecordName(operation));

    /// <summary>
    /// Acquires the host-wide tool batch lease: a queued ticket, an in-process
    /// gate and an exclusive lock file.
    /// <para>
    /// User-initiated requests are queued ahead of background ones, so only one
    /// tool batch runs at a time on the host.
    /// </para>
    /// </summary>
    public async Task<IAsyncDisposable> AcquireProfileLeaseAsync(string profile, CancellationToken ct)
    {
        // Trimming trailing separators makes "dir" and "dir/" one gate key.
        var hostPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            executionLockDirectory ?? _root));
        HostGate gate;
        // The reference is taken before any await, so ForgetHostGate cannot dispose a semaphore
        // this caller is about to wait on.
        lock (HostGatesLock)
        {
            if (!HostGates.TryGetValue(hostPath, out var found))
                HostGates[hostPath] = found = new();
            found.References++;
            gate = found;
        }
        var gateTaken = false;
        HostTicket? ticket = null;
        try
        {
            // Order matters: the ticket orders arrivals across processes, the semaphore serialises
            // callers inside this process, and the lock file excludes other processes.
            ticket = HostTicket.Create(hostPath, userInitiated);
            await ticket.WaitForTurnAsync(ct);
            await gate.Semaphore.WaitAsync(ct);
            gateTaken = true;
            // With a null executionLockDirectory, LockAsync falls back to _root, matching
            // hostPath.
            var file = await LockAsync("host-tool-batch", ct, executionLockDirectory);
            return new HostLease(file, ticket, hostPath, gate);
        }
        catch
        {
            // On any failure, cancellation included, the ticket is deleted, the semaphore is
            // released only if it was taken, and the gate reference is always dropped before
            // rethrowing.
            try { if (ticket != null) await ticket.DisposeAsync(); }
            finally
            {
                if (gateTaken) gate.Semaphore.Release();
                ForgetHostGate(hostPath, gate);
            }
            throw;
        }
    }
    /// <summary>
    /// Runs under the same lock as the lookup, so a new caller either finds a live gate or creates
    /// a fresh one, never a disposed one.
    /// </summary>
    private static void ForgetHostGate(string key, HostGate gate)
    {
        lock (HostGatesLock)
        {
            if (--gate.References != 0) return;
            HostGates.Remove(key);
            gate.Semaphore.Dispose();
        }
    }

    private sealed class HostGate { public int References; public readonly SemaphoreSlim Semaphore = new(1, 1); }
    /// <summary>
    /// Disposal closes the lock file, then deletes the ticket, then releases the semaphore and the
    /// gate reference; the nested finally blocks run the later steps even if an earlier one throws.
    /// </summary>
    private sealed class HostLease(FileStream file, HostTicket? ticket, string? key, HostGate? gate)
        : IAsyncDisposable
    {
        private FileStream? _file = file;

        public async ValueTask DisposeAsync()
        {
            // Swapping in null makes disposal idempotent, so a second or concurrent call cannot
            // release the semaphore twice.
            var file = Interlocked.Exchange(ref _file, null);
            if (file is null) return;
            try { await file.DisposeAsync(); }
            finally
            {
                try { if (ticket != null) await ticket.DisposeAsync(); }
                finally { gate?.Semaphore.Release(); if (key != null && gate != null) ForgetHostGate(key, gate); }
            }
        }
    }

    /// <summary>
    /// While its owner waits or runs, the ticket stays open exclusively; that open handle is how
    /// other waiters tell a live ticket from a stale one.
    /// </summary>
    private sealed class HostTicket(string path, FileStream file) : IAsyncDisposable
    {
        private FileStream? _file = file;

        public static HostTicket Create(string root, bool userInitiated)
        {
            var queue = Path.Combine(root, "host-batch-queue");
            Directory.CreateDirectory(queue);
            // For example "0-00000A1B2C3D4E5F-" plus 32 GUID digits is 51 characters; ordinal
            // sorting puts every 0 ticket before every 1 ticket, then orders by timestamp, with
            // the GUID breaking ties.
            var path = System.IO.Path.Combine(queue,
                $"{(userInitiated ? 0 : 1)}-{Stopwatch.GetTimestamp():X16}-{Guid.NewGuid():N}.ticket");
            // Creation and the exclusive handle are one operation. A ticket
            // either belongs to a live waiter or is stale; abandoned filenames
            // cannot build a queue one cancelled attempt at a time.
            return new(path, new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None));
        }

        /// <summary>
        /// Polls every 25 ms, walking tickets in queue order up to its own. It returns once every
        /// earlier ticket is gone or found stale, and waits again when one is still held.
        /// </summary>
        internal async Task WaitForTurnAsync(CancellationToken ct)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var mine = true;
                foreach (var candidate in Directory.EnumerateFiles(Path.GetDirectoryName(path)!, "*.ticket")
                             .Where(IsTicket)
                             .OrderBy(OrderKey, StringComparer.Ordinal))
                {
                    // Tickets after this one do not affect whether it may proceed.
                    if (candidate == path) break;
                    try
                    {
                        // The exclusive open succeeds only when no process holds the ticket, so
                        // its owner is gone and the file can be deleted.
                        using (new FileStream(candidate, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                        File.Delete(candidate);
                    }
                    catch (IOException)
                    {
                        // A ticket that vanished between enumeration and open has finished and is
                        // not a blocker; one that still exists is held by a live waiter ahead.
                        if (!File.Exists(candidate)) continue;
                        mine = false; break;
                    }
                }
                if (mine) return;
                // Cancellation here throws, and the caller's catch then deletes this ticket.
                await Task.Delay(25, ct);
            }
        }
        // A ticket name is an optional one-digit urgency and a dash, sixteen
        // hexadecimal timestamp digits, a dash, and the ticket GUID. Any other
        // filename is ignored.
        private static bool IsTicket(string candidate)
        {
            var name = Path.GetFileNameWithoutExtension(candidate);
            // 49 characters is timestamp, dash and GUID (16 + 1 + 32); 51 adds the urgency digit
            // and its dash.
            if (name.Length is not 49 and not 51) return false;
            // Gives 2 for prefixed names and 0 otherwise, pointing at the first timestamp digit.
            var offset = name.Length is 49 or 51 ? name.Length - 49 : 0;
            if (name.Length == 51 && (name[0] is not '0' and not '1' || name[1] != '-')) return false;
            return name[offset + 16] == '-' && name[offset..(offset + 16)].All(char.IsAsciiHexDigit)
                && Guid.TryParseExact(name.AsSpan(offset + 17), "N", out _);
        }
        private static string OrderKey(string candidate)
        {
            var name = Path.GetFileNameWithoutExtension(candidate);
            // Unprefixed names get "1-" so they sort among background tickets.
            return name.Length == 49 ? "1-" + name : name;
        }

        /// <summary>
        /// The handle is closed before the delete; a failed delete is swallowed, leaving a file
        /// that waiters can open and remove as stale.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var file = Interlocked.Exchange(ref _file, null);
            if (file is null) return;
            try { await file.DisposeAsync(); }
            finally
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Idempotent registration under the operation's lock. An existing record must match identity,
    /// call, tool and argument reference, and is returned as stored. Otherwise the arguments
    /// sidecar is written before the record, so a stored record never names arguments that were not
    /// yet written.
    /// </summary>
    public async Task<ScheduledToolRecord> RegisterAsync(
        ScheduledToolRecord record, JsonObject arguments, CancellationToken ct)
    {
        var turn = TurnDirectory(record.Identity);
        // LockAsync creates the turn directory, so the writes below have a parent.
        await using var gate = await LockAsync(record.OperationId, ct, turn);
        // Also finds and migrates a legacy flat record for this operation, so a redelivery of an
        // older registration is recognised.
        var existing = await ReadRecordAsync(record.Identity, record.OperationId, ct);
        if (existing is not null)
        {
            if (existing.Identity != record.Identity || existing.CallId != record.CallId
                || existing.ToolId != record.ToolId
                || existing.ArgumentsReference != record.ArgumentsReference)
                throw new InvalidDataException("A tool operation identity was redelivered with different content.");
            return existing;
        }
        // The reference must be the hash of this exact ToJsonString text.
        if (Hash(arguments.ToJsonString()) != record.ArgumentsReference)
            throw new InvalidDataException("Tool argument reference mismatch.");
        await WriteAtomicAsync(Path.Combine(turn, record.ArgumentsReference + ".arguments"),
            protector.Protect(arguments.ToJsonString()), ct);
        await WriteAtomicAsync(PathFor(record.Identity, record.OperationId),
            protector.Protect(JsonSerializer.Serialize(record, Json)), ct);
        return record;
    }

    /// <summary>
    /// Compare-and-swap: returns false when the record is missing or its version differs. On
    /// success the stored version becomes expectedVersion + 1, ignoring the caller's Version; for
    /// example, two callers passing 3 see the first write 4 and the second get false.
    /// </summary>
    public async Task<bool> UpdateAsync(ScheduledToolRecord record, long expectedVersion, CancellationToken ct)
    {
        await using var gate = await LockAsync(record.OperationId, ct, TurnDirectory(record.Identity));
        var current = await ReadRecordAsync(record.Identity, record.OperationId, ct);
        if (current is null || current.Version != expectedVersion) return false;

        // The journal is the source of truth, not a caller's optimism. No call
        // site can accidentally rewind a completed operation or turn one turn's
        // identity into another even when it presents the right version number.
        var valid = current.State switch
        {
            ScheduledToolState.Queued => record.State is ScheduledToolState.Running or ScheduledToolState.Failed
                or ScheduledToolState.Cancelled,
            ScheduledToolState.Running => record.State is ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Cancelled
                or ScheduledToolState.Uncertain,
            ScheduledToolState.Uncertain => record.State is ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Uncertain,
            _ => false
        };
        // Completed, Failed and Cancelled fall to the default arm, so updating a finished record
        // throws instead of returning false.
        if (!valid) throw new InvalidOperationException("Invalid scheduled tool lifecycle transition.");
        if (current.Identity != record.Identity || current.ArgumentsReference != record.ArgumentsReference
            || current.ToolId != record.ToolId || current.CallId != record.CallId)
            throw new InvalidDataException("A journal transition cannot change operation identity.");
        if (!ValidHash(record.ArgumentsReference))
            throw new InvalidDataException("Invalid tool argument reference.");
        await WriteAtomicAsync(PathFor(record.Identity, record.OperationId),
            protector.Protect(JsonSerializer.Serialize(record with { Version = expectedVersion + 1 }, Json)), ct);
        return true;
    }

    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadTurnAsync(
        ToolScheduleIdentity identity, CancellationToken ct)
    {
        var records = new List<ScheduledToolRecord>();
        await ReadReadableAsync(TurnDirectory(identity), records, ct);
        // Root records of every turn are read too, hence the identity filter; reading here does
        // not migrate them.
        await ReadReadableAsync(_root, records, ct); // Legacy flat layout.
        return records.Where(record => record.Identity == identity).ToArray();
    }

    /// <summary>
    /// Scans every 32-hex-digit subdirectory and then the root; damaged files are logged and
    /// skipped rather than thrown.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadAllAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_root)) return [];
        var records = new List<ScheduledToolRecord>();
        foreach (var directory in Directory.EnumerateDirectories(_root).Where(IsTurnDirectory))
            await ReadReadableAsync(directory, records, ct);
        await ReadReadableAsync(_root, records, ct);
        return records;
    }

    public async Task<int> PruneAsync(DateTimeOffset finishedBefore, CancellationToken ct)
    {
        if (!Directory.Exists(_root)) return 0;
        // The host lease stops any tool batch from running while directories are deleted, and
        // migration first lets finished legacy records be pruned with their turn.
        await using var lease = await AcquireProfileLeaseAsync("", ct);
        await MigrateLegacyRecordsAsync(ct);

        var removed = 0;
        foreach (var turn in Directory.EnumerateDirectories(_root).Where(IsTurnDirectory).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            // Keep a directory with an unreadable or active record in place;
            // pruning is maintenance, never authority to discard journal
            // evidence that the lifecycle code deliberately preserved.
            if (Directory.GetLastWriteTimeUtc(turn) >= finishedBefore.UtcDateTime) continue;
            var finished = true;
            foreach (var file in Directory.EnumerateFiles(turn, "*.json"))
            {
                var record = await TryReadAsync(file, ct);
                // && binds tighter than ||: a directory is kept if any record is unreadable (null
                // fails the pattern), is not in a terminal state, or was updated at or after the
                // cutoff.
                if (record is not null && record.UpdatedAtUtc >= finishedBefore || record is not
                        { State: ScheduledToolState.Completed or ScheduledToolState.Failed or ScheduledToolState.Cancelled })
                { finished = false; break; }
            }
            if (!finished) continue;
            // The recursive delete also removes sidecars and lock files; a failed delete leaves
            // the directory uncounted.
            try { Directory.Delete(turn, recursive: true); removed++; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Tries the turn directory, then the legacy flat file, migrating it on read. Because the
    /// filename carries only a hash, the id stored inside must match the requested one. Returns
    /// null when neither file exists.
    /// </summary>
    private async Task<ScheduledToolRecord?> ReadRecordAsync(
        ToolScheduleIdentity identity, string operationId, CancellationToken ct)
    {
        var path = PathFor(identity, operationId);
        if (!File.Exists(path))
        {
            var legacy = LegacyPathFor(operationId);
            if (!File.Exists(legacy)) return null;
            var migrated = await ReadFileAsync(legacy, ct);
            if (migrated.OperationId != operationId) throw new InvalidDataException("Invalid tool journal identity/version.");
            MoveLegacyRecord(legacy, migrated);
            return migrated;
        }
        var record = await ReadFileAsync(path, ct);
        if (record.OperationId != operationId) throw new InvalidDataException("Invalid tool journal identity/version.");
        return record;
    }

    private async Task<ScheduledToolRecord> ReadFileAsync(string path, CancellationToken ct)
    {
        // A JSON null literal deserializes to null and is rejected here; other errors propagate,
        // and TryReadAsync turns them into null.
        var record = JsonSerializer.Deserialize<ScheduledToolRecord>(
                         protector.Unprotect(await File.ReadAllTextAsync(path, ct)), Json)
                     ?? throw new InvalidDataException("Empty tool journal record.");
        // Only schema 1 is accepted, and the reference must be 64 hex digits.
        if (record.SchemaVersion != 1 || !ValidHash(record.ArgumentsReference))
            throw new InvalidDataException("Unsupported tool journal version/reference.");
        return record;
    }

    // Every caller is a best-effort scan over records it did not itself just
    // write. One damaged record must never block acting on the healthy ones
    // beside it, so the damage is reported here, once per record per process.
    private async Task<ScheduledToolRecord?> TryReadAsync(string path, CancellationToken ct)
    {
        try { return await ReadFileAsync(path, ct); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // TryAdd succeeds only the first time a path is seen.
            if (ReportedUnreadable.TryAdd(path, 0))
                logger?.LogWarning(
                    "Tool journal record {Record} could not be read ({ErrorType}); it was preserved and skipped.",
                    Path.GetFileName(path), exception.GetType().Name);
            return null;
        }
    }

    private async Task ReadReadableAsync(string directory, List<ScheduledToolRecord> records, CancellationToken ct)
    {
        // Only *.json files directly in the directory match, so argument sidecars, lock files and
        // ".tmp" scratch files are never parsed as records.
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            ct.ThrowIfCancellationRequested();
            if (await TryReadAsync(file, ct) is { } record) records.Add(record);
        }
    }

    private async Task MigrateLegacyRecordsAsync(CancellationToken ct)
    {
        var unreadable = false;
        foreach (var legacy in Directory.EnumerateFiles(_root, "*.json").ToArray())
        {
            ct.ThrowIfCancellationRequested();
            // An unreadable record may name arguments that cannot be
            // attributed. Keep every ambiguous file in place.
            if (await TryReadAsync(legacy, ct) is { } record)
                MoveLegacyRecord(legacy, record);
            else
                unreadable = true;
        }
        // Unreadable journal evidence must remain complete until recovery code
        // can decide what it names; delete only arguments left behind after a
        // successful migration.
        if (unreadable) return;
        // MoveLegacyRecord copied the sidecars each readable record needed, so the root copies are
        // redundant once every record has moved.
        foreach (var sidecar in Directory.EnumerateFiles(_root, "*.arguments").ToArray())
            File.Delete(sidecar);
    }

    /// <summary>
    /// Sidecars are copied, not moved, because several legacy records can share one argument
    /// reference. If the turn directory already has the record, that copy is kept and the legacy
    /// file deleted.
    /// </summary>
    private void MoveLegacyRecord(string legacyPath, ScheduledToolRecord record)
    {
        var turn = TurnDirectory(record.Identity);
        Directory.CreateDirectory(turn);
        var argumentsName = record.ArgumentsReference + ".arguments";
        var legacyArguments = Path.Combine(_root, argumentsName);
        if (File.Exists(legacyArguments)) File.Copy(legacyArguments, Path.Combine(turn, argumentsName), overwrite: true);
        var destination = Path.Combine(turn, Path.GetFileName(legacyPath));
        if (File.Exists(destination)) File.Delete(legacyPath);
        else File.Move(legacyPath, destination);
        // hash.lock is the name LockAsync gave this operation's lock in _root.
        var legacyLock = Path.ChangeExtension(legacyPath, ".lock");
        if (File.Exists(legacyLock)) File.Delete(legacyLock);
    }

    private static bool IsTurnDirectory(string path)
    {
        var name = Path.GetFileName(path);
        return name.Length == TurnDirectoryNameLength && name.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// 64 is the hex length of a SHA-256 digest; lowercase digits also pass.
    /// </summary>
    private static bool ValidHash(string hash) => hash.Length == 64 && hash.All(c => char.IsAsciiHexDigit(c));

    /// <summary>
    /// Names the lock by the operation's hash in the given directory or _root. It retries on
    /// IOException with delays of 25, 50, 100 ms and so on, capped at 1000 ms. Disposing the
    /// returned stream releases the lock, and the file itself stays on disk.
    /// </summary>
    private async Task<FileStream> LockAsync(
        string operation, CancellationToken ct, string? lockDirectory = null)
    {
        var root = lockDirectory is null ? _root : Path.GetFullPath(lockDirectory);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, Hash(operation) + ".lock");
        var delay = 25;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // OpenOrCreate reuses the file across calls; exclusion comes only from FileShare.None.
            try { return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException)
            {
                await Task.Delay(delay, ct);
                delay = Math.Min(delay * 2, 1000);
            }
        }
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken ct)
    {
        // A unique scratch file beside the target keeps the rename within one directory and keeps
        // concurrent writers from clashing.
        var scratch = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Fsync data before the rename so a power loss cannot leave the
            // rename published but its contents not.
            await using (var stream = new FileStream(scratch, FileMode.CreateNew, FileAccess.Write,
                               FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(content), ct);
                stream.Flush(flushToDisk: true);
            }
            // Overwrite replaces the previous record in one step; after a successful move the
            // scratch file no longer exists, so the finally only cleans up failed writes.
            File.Move(scratch, path, overwrite: true);
        }
        finally { if (File.Exists(scratch)) File.Delete(scratch); }
    }
}
