/*
 * Stores scheduled tool records as protected JSON files, one per operation, each under a turn
 * subdirectory whose name is a shortened hash of profile, conversation and turn. A writer first
 * takes an exclusive lock file for the operation inside that turn directory. It then checks
 * idempotency, or the version and the lifecycle transition, and replaces the file through a
 * flushed scratch write and a rename. Records lying directly in the root are read as a fallback
 * and moved into their turn directory, either on lookup or before pruning. Scans skip unreadable
 * files, warning once per path. Pruning deletes a whole turn directory, under a store-wide lease,
 * only when all its records are terminal and older than the cutoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentAbstractions.ToolUseEngine;
using Microsoft.Extensions.Logging;

#nullable enable

namespace SydeTor.Agent.ToolUseEngine;

public sealed class FileScheduledToolStore
    : IScheduledToolStore
{
    public FileScheduledToolStore(
        string directory,
        IToolJournalProtector protector,
        string? executionLockDirectory = null,
        ILogger? logger = null)
    {
        _protector = protector;
        _executionLockDirectory = executionLockDirectory;
        _logger = logger;
        // The root is resolved to a full path once, so turn, lock and root-record paths built from
        // it stay consistent. The directory is not created here; LockAsync or MoveLegacyRecord
        // creates it on first use.
        _root = Path.GetFullPath( directory );
    }

    /// <summary>
    ///     Persistence key for an operation: the upper-case hex SHA-256 of
    ///     the UTF-8 value, so names remain opaque.
    /// </summary>
    public static string Hash( string value )
    {
        // Any input gives 64 characters drawn from 0-9 and A-F. ValidHash accepts that shape, and
        // TurnDirectory keeps only the first 32 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Turn directories use half of the 64-character hash. IsTurnDirectory relies on this exact
    /// length to tell them apart from record, arguments and lock files in the root.
    /// </summary>
    private const int TurnDirectoryNameLength = 32;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options are used
    /// for every serialize and deserialize so the two agree.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new( JsonSerializerDefaults.Web );

    /// <summary>
    /// This set is static and shared by every store instance in the process, so each unreadable
    /// path is warned about once per process, not once per scan. Nothing removes entries from it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedUnreadable = new( StringComparer.OrdinalIgnoreCase );

    private static string RecordName( string operation )
    {
        return Hash( operation ) + ".json";
    }

    /// <summary>
    /// This is where a record sits in the flat root layout. ReadRecordAsync checks it as a
    /// fallback, and both ReadRecordAsync and MigrateLegacyRecordsAsync move it into the turn
    /// directory.
    /// </summary>
    private string LegacyPathFor( string operation )
    {
        return Path.Combine( _root, RecordName(operation) );
    }

    private string TurnDirectory( ToolScheduleIdentity identity )
    {
        // The three parts are serialized as a JSON array before hashing so their boundaries stay
        // distinct. For example, profile "a" with conversation "bc" and profile "ab" with
        // conversation "c" hash differently, which plain concatenation would not guarantee.
        return Path.Combine(
            _root,
            Hash(
                    JsonSerializer.Serialize(
                        new[]
                        {
                            identity.Profile,
                            identity.Conversation,
                            identity.Turn
                        } ) )
                .Substring(
                    0,
                    TurnDirectoryNameLength ) );
    }

    private string PathFor(
        ToolScheduleIdentity identity,
        string operation )
    {
        return Path.Combine(
            TurnDirectory(identity),
            RecordName(operation));
    }

    public async Task<IAsyncDisposable> AcquireProfileLeaseAsync(
        string profile,
        CancellationToken ct )
    {
        // Every caller locks the same fixed name, so there is one lock file in the execution lock
        // directory, or in the root when none was configured. Holders are serialized store-wide
        // until the returned stream is disposed.
        return await LockAsync(
            "host-tool-batch",
            ct,
            _executionLockDirectory );
    }

    public async Task<ScheduledToolRecord> RegisterAsync(
        ScheduledToolRecord record,
        JsonObject arguments,
        CancellationToken ct )
    {
        // Registration is idempotent per operation. A redelivery with the same identity, call,
        // tool and arguments reference returns the stored copy, including any later state and
        // version; a differing one throws.
        var turn = TurnDirectory( record.Identity );
        // This is a per-operation lock inside the turn directory. LockAsync also creates that
        // directory, which the writes below depend on.
        await using var gate = await LockAsync(
                record.OperationId,
                ct,
                turn );
        var existing = await ReadRecordAsync(
                record.Identity,
                record.OperationId,
                ct );
        if ( existing is not null )
        {
            if ( existing.Identity != record.Identity
                || existing.CallId != record.CallId
                || existing.ToolId != record.ToolId
                || existing.ArgumentsReference
                != record.ArgumentsReference )
            {
                throw new InvalidDataException(
                    "A tool operation identity was redelivered with "
                    + "different content." );
            }

            return existing;
        }
        // The reference must equal the uppercase hex SHA-256 of the exact serialized arguments,
        // because Hash emits uppercase. A lowercase reference is therefore rejected here even
        // though ValidHash would accept it.
        if ( Hash(arguments.ToJsonString()) != record.ArgumentsReference )
        {
            throw new InvalidDataException(
                "Tool argument reference mismatch." );
        }

        // The file is named by the arguments' content hash, so operations with identical arguments
        // in one turn share it. It is written before the record, so a record is never published
        // ahead of its arguments.
        var argumentsPath = Path.Combine(
            turn,
            record.ArgumentsReference + ".arguments" );
        await WriteAtomicAsync(
                argumentsPath,
                _protector.Protect(arguments.ToJsonString()),
                ct );
        await WriteAtomicAsync(
                PathFor(record.Identity, record.OperationId),
                _protector.Protect(
                    JsonSerializer.Serialize(
                        record,
                        Json ) ),
                ct );
        return record;
    }

    /// <summary>
    /// Updates use optimistic concurrency. The method returns false when the record is missing or
    /// its stored Version differs from expectedVersion, so the caller can reload and retry; rule
    /// violations throw instead.
    /// </summary>
    public async Task<bool> UpdateAsync(
        ScheduledToolRecord record,
        long expectedVersion,
        CancellationToken ct )
    {
        await using var gate = await LockAsync(
                record.OperationId,
                ct,
                TurnDirectory(record.Identity) );
        var current = await ReadRecordAsync(
                record.Identity,
                record.OperationId,
                ct );
        if ( current is null || current.Version != expectedVersion )
        {
            return false;
        }

        // Queued may move to any other state. Running may move to a terminal state or to
        // Uncertain. Uncertain may move to Completed, Failed or itself. Completed, Failed and
        // Cancelled fall to the default arm and cannot change, and Queued to Queued or Running to
        // Running is rejected.
        var legal = current.State switch
        {
            ScheduledToolState.Queued => record.State
                is
                ScheduledToolState.Running or
                ScheduledToolState.Completed or
                ScheduledToolState.Failed or
                ScheduledToolState.Cancelled or
                ScheduledToolState.Uncertain,

            ScheduledToolState.Running => record.State
                is
                ScheduledToolState.Completed or
                ScheduledToolState.Failed or
                ScheduledToolState.Cancelled or
                ScheduledToolState.Uncertain,

            ScheduledToolState.Uncertain => record.State is
                ScheduledToolState.Completed or
                ScheduledToolState.Failed or
                ScheduledToolState.Uncertain,

            _ => false
        };

        if ( !legal )
        {
            throw new InvalidOperationException(
                "Invalid scheduled tool lifecycle transition." );
        }

        // Identity fields are immutable across transitions. This check runs after the lifecycle
        // check, so a record that breaks both rules reports the transition error.
        if ( current.Identity != record.Identity
            || current.ArgumentsReference
            != record.ArgumentsReference
            || current.ToolId != record.ToolId
            || current.CallId != record.CallId )
        {
            throw new InvalidDataException(
                "A journal transition cannot change operation identity." );
        }
        if ( !ValidHash(record.ArgumentsReference) )
        {
            throw new InvalidDataException(
                "Invalid tool argument reference." );
        }

        // The stored version is derived here and never taken from the caller's record. With
        // expectedVersion 3 the file is written with Version 4, and the next update must then pass
        // 4.
        await WriteAtomicAsync(
                PathFor(record.Identity, record.OperationId),
                _protector.Protect(
                    JsonSerializer.Serialize(
                        record with { Version = expectedVersion + 1 },
                        Json ) ),
                ct );
        return true;
    }

    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadTurnAsync(
        ToolScheduleIdentity identity,
        CancellationToken ct )
    {
        // This read takes no lock. It collects readable records from the turn directory and then
        // from the root, and the identity filter drops root files that belong to other turns;
        // unreadable files are skipped, not raised.
        var records = new List<ScheduledToolRecord>();

        await ReadReadableAsync(
                TurnDirectory(identity),
                records,
                ct );

        // Legacy records still in the root are included so that direct
        // recovery reads stay complete before they have been migrated.
        await ReadReadableAsync(
                _root,
                records,
                ct );

        return records
            .Where( record => record.Identity == identity )
            .ToArray();
    }

    /// <summary>
    /// Reads every turn directory plus the root, with no identity filter. Root entries that do not
    /// look like turn directories are ignored, and an empty list is returned before the root
    /// exists.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledToolRecord>> ReadAllAsync(
        CancellationToken ct )
    {
        if ( !Directory.Exists(_root) )
        {
            return Array.Empty<ScheduledToolRecord>();
        }

        var records = new List<ScheduledToolRecord>();
        foreach ( var turn
            in Directory.EnumerateDirectories(_root)
                .Where(IsTurnDirectory) )
        {
            await ReadReadableAsync(turn, records, ct);
        }

        await ReadReadableAsync(
                _root,
                records,
                ct );

        return records;
    }

    /// <summary>
    /// Returns the number of turn directories deleted. The store-wide lease is held for the whole
    /// pass, and root records are migrated first, so each turn is judged with all of its records.
    /// </summary>
    public async Task<int> PruneAsync(
        DateTimeOffset finishedBefore,
        CancellationToken ct )
    {
        if ( !Directory.Exists(_root) )
        {
            return 0;
        }

        await using var lease = await AcquireProfileLeaseAsync(
                string.Empty,
                ct );
        await MigrateLegacyRecordsAsync( ct );

        var removed = 0;
        // The directory list is snapshotted because directories are deleted during the loop.
        foreach ( var turn in Directory.EnumerateDirectories(_root)
                     .Where(IsTurnDirectory)
                     .ToArray() )
        {
            ct.ThrowIfCancellationRequested();
            // This is a cheap pre-filter on the directory's own last write time. A turn dated at
            // or after the cutoff is kept without opening any of its records.
            if ( Directory.GetLastWriteTimeUtc(turn)
                >= finishedBefore.UtcDateTime )
            {
                continue;
            }

            // A corrupt/unreadable file is evidence. Do not reclaim beside
            // it even when the remaining records are terminal or expired.
            var finished = true;
            // Only *.json records are examined; arguments and lock files do not affect the
            // decision. A directory with no record files therefore stays finished and is deleted.
            foreach ( var path
                     in Directory.EnumerateFiles(turn, "*.json") )
            {
                var record = await TryReadAsync(path, ct);
                if ( record is null
                    || record.UpdatedAtUtc >= finishedBefore
                    || record.State is
                        not (
                            ScheduledToolState.Completed or
                            ScheduledToolState.Failed or
                            ScheduledToolState.Cancelled) )
                {
                    finished = false;
                    break;
                }
            }

            if ( !finished )
            {
                continue;
            }

            // A concurrent writer can still publish into the traversed
            // directory; sweep deletes what it can and leaves the rest.
            try
            {
                Directory.Delete(
                    turn,
                    recursive: true );
                // The count grows only when the whole recursive delete succeeds. A delete that
                // fails partway counts nothing, even if some files were already removed.
                ++removed;
            }
            catch ( Exception exception ) when (
                exception is IOException
                or UnauthorizedAccessException )
            {
                // Retained/read-only evidence or another process's active
                // writer remains safe on disk; never turn sweep into
                // admission failure.
            }
        }

        return removed;
    }

    private async Task<ScheduledToolRecord?> ReadRecordAsync(
        ToolScheduleIdentity identity,
        string operationId,
        CancellationToken ct )
    {
        // The turn directory is checked first. Otherwise the root file is moved into the turn
        // before returning, so the caller's next write lands in the turn directory. The
        // OperationId check rejects content that does not belong to the hashed file name.
        var path = PathFor( identity, operationId );
        if ( !File.Exists(path) )
        {
            var legacy = LegacyPathFor( operationId );
            if ( !File.Exists(legacy) )
            {
                return null;
            }

            var migrated = await ReadFileAsync(legacy, ct);
            if ( migrated.OperationId != operationId )
            {
                throw new InvalidDataException(
                    "Invalid tool journal identity/version." );
            }

            MoveLegacyRecord( legacy, migrated );
            return migrated;
        }

        var record = await ReadFileAsync( path, ct );
        if ( record.OperationId != operationId )
        {
            throw new InvalidDataException(
                "Invalid tool journal identity/version." );
        }

        return record;
    }

    private async Task<ScheduledToolRecord> ReadFileAsync(
        string path,
        CancellationToken ct )
    {
        // This throws on any failure: protector, JSON, a literal null, a wrong schema or a
        // malformed reference. Scans wrap it in TryReadAsync, while ReadRecordAsync lets it
        // propagate so register and update fail instead of overwriting an unreadable record.
        var text = _protector.Unprotect(
            await File.ReadAllTextAsync( path, ct ) );

        var record = JsonSerializer.Deserialize<ScheduledToolRecord>(
                             text,
                             Json )
                         ?? throw new InvalidDataException(
                             "Empty tool journal record." );

        if ( record.SchemaVersion != 1
            || !ValidHash(record.ArgumentsReference) )
        {
            throw new InvalidDataException(
                "Unsupported tool journal version/reference." );
        }

        return record;
    }

    private async Task<ScheduledToolRecord?> TryReadAsync(
        string path,
        CancellationToken ct )
    {
        try
        {
            return await ReadFileAsync( path, ct );
        }
        catch ( Exception exception ) when ( exception is not OperationCanceledException )
        {
            // Scans/migration must not let a garbled file hide sibling
            // records or race a peer's already-completed migration. Keep
            // the file for diagnosis; report the skip once.
            if ( ReportedUnreadable.TryAdd(
                    path,
                    0 ) )
            {
                _logger?.LogWarning(
                    "Tool journal record {Record} could not be read "
                    + "({ErrorType}); it was preserved and skipped.",
                    Path.GetFileName(path),
                    exception.GetType().Name );
            }

            // Null means unreadable. Scans drop it, while pruning and migration treat it as a
            // reason to keep files.
            return null;
        }
    }

    private async Task ReadReadableAsync(
        string directory,
        List<ScheduledToolRecord> records,
        CancellationToken ct )
    {
        if ( !Directory.Exists(directory) )
        {
            return;
        }

        foreach ( var path in Directory.EnumerateFiles(
                     directory,
                     "*.json" ) )
        {
            ct.ThrowIfCancellationRequested();
            var record = await TryReadAsync( path, ct );
            if ( record is not null )
            {
                records.Add( record );
            }
        }
    }

    private async Task MigrateLegacyRecordsAsync(
        CancellationToken ct )
    {
        var unreadable = false;
        // The file list is snapshotted because MoveLegacyRecord moves files out of the root during
        // the loop.
        foreach ( var legacy
                 in Directory.EnumerateFiles(
                         _root,
                         "*.json" )
                     .ToArray() )
        {
            ct.ThrowIfCancellationRequested();
            var record = await TryReadAsync(legacy, ct);
            if ( record is not null )
            {
                MoveLegacyRecord(legacy, record);
            }
            else
            {
                unreadable = true;
            }
        }

        // An unreadable root record may reference any root arguments file, so all of them are
        // kept. Otherwise every root record has already been moved and its arguments copied, so
        // the root copies can be deleted.
        if ( unreadable )
        {
            return;
        }

        foreach ( var arguments
                 in Directory.EnumerateFiles(
                         _root,
                         "*.arguments" )
                     .ToArray() )
        {
            File.Delete( arguments );
        }
    }

    private void MoveLegacyRecord(
        string legacyPath,
        ScheduledToolRecord record )
    {
        var turn = TurnDirectory( record.Identity );
        Directory.CreateDirectory( turn );

        // Arguments are copied rather than moved because several root records can share one
        // content-hashed arguments file. MigrateLegacyRecordsAsync deletes the root copies
        // afterwards.
        var arguments = record.ArgumentsReference
            + ".arguments";
        var legacyArguments = Path.Combine(
            _root,
            arguments );
        if ( File.Exists(legacyArguments) )
        {
            File.Copy(
                legacyArguments,
                Path.Combine(turn, arguments),
                overwrite: true );
        }

        var recordPath = Path.Combine(
            turn,
            Path.GetFileName(legacyPath) );
        // An existing turn copy takes precedence and the root file is discarded, so a record
        // already migrated elsewhere is not overwritten by the root version.
        if ( File.Exists(recordPath) )
        {
            File.Delete( legacyPath );
        }
        else
        {
            File.Move(legacyPath, recordPath);
        }

        // A legacy lock file for the operation may remain in the root;
        // remove it together with the migrated record.
        var legacyLock = Path.ChangeExtension(
            legacyPath,
            ".lock" );
        if ( File.Exists(legacyLock) )
        {
            File.Delete( legacyLock );
        }
    }

    private static bool IsTurnDirectory( string path )
    {
        var name = Path.GetFileName( path );
        return name.Length == TurnDirectoryNameLength
            && name.All( char.IsAsciiHexDigit );
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. Argument references name files, so this also
    /// keeps separators and other path characters out of the arguments path.
    /// </summary>
    private static bool ValidHash( string hash )
    {
        return hash.Length == 64
            && hash.All( c => char.IsAsciiHexDigit(c) );
    }

    /// <summary>
    /// The lock is the open FileStream itself: FileShare.None makes any other open of the file fail
    /// with IOException until the holder disposes it. The lock file stays on disk afterwards.
    /// </summary>
    private async Task<FileStream> LockAsync(
        string operation,
        CancellationToken ct,
        string? lockDirectory = null )
    {
        var directory = lockDirectory is null
            ? _root
            : Path.GetFullPath( lockDirectory );
        Directory.CreateDirectory( directory );
        var path = Path.Combine(
            directory,
            Hash(operation) + ".lock" );

        // The retry delay in milliseconds runs 25, 50, 100, 200, 400, 800, then 1000 for every
        // further retry. Cancellation is checked on each attempt and also interrupts the wait.
        var delay = 25;
        while ( true )
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None );
            }
            catch ( IOException )
            {
                await Task.Delay( delay, ct );
                delay = Math.Min( delay * 2, 1_000 );
            }
        }
    }

    private static async Task WriteAtomicAsync(
        string path,
        string content,
        CancellationToken ct )
    {
        // Durability before publishing: the record is authoritative after
        // rename, so it must not point to an undurable replacement.
        var scratch = path + "." + Guid.NewGuid()
            .ToString( "N" ) + ".tmp";
        // For example, a.json is written through a.json.<guid>.tmp. The .tmp suffix keeps scratch
        // files out of *.json scans, and CreateNew with a fresh GUID keeps concurrent writers
        // apart.
        try
        {
            await using ( var stream = new FileStream(
                             scratch,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             FileOptions.WriteThrough
                             | FileOptions.Asynchronous ) )
            {
                await stream.WriteAsync(
                        Encoding.UTF8.GetBytes(content),
                        ct );
                stream.Flush( flushToDisk: true );
            }

            // The overwrite rename publishes the content in one step. Readers see the previous
            // file or the new one, never a half-written record.
            File.Move( scratch, path, overwrite: true );
        }
        finally
        {
            // The scratch file is still present only when writing or renaming failed or was
            // cancelled. Removing it stops failed attempts from piling up next to records.
            if ( File.Exists(scratch) )
            {
                File.Delete( scratch );
            }
        }
    }

    private IToolJournalProtector
        _protector;

    private string?
        _executionLockDirectory;

    private ILogger?
        _logger;

    /// <summary>
    /// Absolute root that holds turn directories, root-level records with their arguments files,
    /// and lock files when no other lock directory applies.
    /// </summary>
    private readonly string
        _root;
}
