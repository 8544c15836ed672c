/*
 * Persists oversized tool outputs as text files plus JSON metadata in one hashed folder per
 * conversation under a root directory, and reads them back for slicing, searching and listing.
 * Every store, read, list and clear for a conversation runs under a lock object keyed by that
 * folder's name, so these operations serialize with each other and with pruning of that folder.
 * Each store writes the text before its metadata and then trims that conversation by count and
 * age. A throttled root pass caps the number of conversation folders. Reparse points are skipped
 * or rejected at every level before files are read or deleted.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.IO;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Stores oversized tool outputs under local disk with per-conversation isolation and pruning.
/// <para>
/// Layout: <c>{rootDirectory}/conv-{hash}/{outputId}.txt</c> plus <c>{outputId}.meta.json</c>.
/// Atomic writes use <c>File.Move(temp, dest, overwrite:true)</c> on the same volume.
/// Cleanup is opportunistic via <see cref="Prune"/>,
/// <see cref="ClearConversation"/>, and a throttled root prune after each store.
/// Symlinks and reparse points under the spill root are refused during prune/clear to avoid
/// traversing outside the spill directory.
/// </para>
/// </summary>
public sealed class FileToolOutputSpillStore : IToolOutputSpillStore
{
    private readonly string _rootDirectory;
    private readonly ToolOutputSpillOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by conversation folder name rather than raw id, so Prune, which only sees folder
    /// names, locks the same object that Store and TryLoad use for that folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _convLocks = new(StringComparer.Ordinal);
    private readonly object _rootPruneGate = new();
    /// <summary>
    /// Set by the constructor's Prune call and by every later root prune; MaybePruneRoot compares
    /// against it to throttle root pruning to once per RootPruneInterval.
    /// </summary>
    private DateTimeOffset _lastRootPruneUtc = DateTimeOffset.MinValue;
    private static readonly TimeSpan RootPruneInterval = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public FileToolOutputSpillStore(string rootDirectory, ToolOutputSpillOptions? options = null, TimeProvider? time = null)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("Root directory is required.", nameof(rootDirectory));
        // Normalized to a full path so every later Path.Combine produces absolute paths under one
        // fixed root.
        _rootDirectory = Path.GetFullPath(rootDirectory);
        // With no options supplied, spilling is enabled and all other limits keep their
        // ToolOutputSpillOptions defaults.
        _options = options ?? new ToolOutputSpillOptions { Enabled = true };
        _time = time ?? TimeProvider.System;
        Directory.CreateDirectory(_rootDirectory);
        RejectReparsePoint(_rootDirectory);
        // Runs once at startup so leftovers from earlier runs are trimmed before the first store.
        Prune();
    }

    public ToolOutputSpillOptions Options => _options;

    /// <summary>
    /// Stores one rehydration artifact using the bounded store policy.
    /// <paramref name="toolId"/> is operator-chosen and only used for metadata / summaries.
    /// </summary>
    public ToolOutputSpillRecord Store(string conversationId, string toolId, string rawOutput)
    {
        return StoreCore(conversationId, toolId, rawOutput).Record;
    }

    /// <inheritdoc />
    public (ToolOutputSpillRecord Record, string Preview) StoreWithPreview(
        string conversationId,
        string toolId,
        string rawOutput)
    {
        var (record, scrubbed) = StoreCore(conversationId, toolId, rawOutput);
        return (record, ToolOutputSpillFormatter.FormatSpilledPreviewFromScrubbed(record, scrubbed, _options));
    }

    private (ToolOutputSpillRecord Record, string ScrubbedOutput) StoreCore(
        string conversationId,
        string toolId,
        string rawOutput)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            throw new ArgumentException("Conversation id is required.", nameof(conversationId));
        var normalizedTool = string.IsNullOrWhiteSpace(toolId) ? "tool" : toolId.Trim();
        // Everything written, counted and previewed from here on is this scrubbed and clamped
        // text, not rawOutput; the record's length is its character count.
        var stored = ToolOutputSpillHelpers.ScrubAndClamp(rawOutput, _options.MaxBytesPerOutput);
        var lines = ToolOutputSpillHelpers.SplitLines(stored);
        // Takes the first 12 of the 32 hex characters from a GUID, giving ids like out_ followed
        // by 12 hex digits.
        var outputId = "out_" + Guid.NewGuid().ToString("N")[..12];
        var record = new ToolOutputSpillRecord(
            outputId,
            conversationId,
            normalizedTool,
            stored.Length,
            lines.Length,
            _time.GetUtcNow());

        lock (LockForConversation(conversationId))
        {
            var dir = EnsureConversationDirectory(conversationId, create: true);
            var textPath = Path.Combine(dir, outputId + ".txt");
            var metaPath = Path.Combine(dir, outputId + ".meta.json");
            // Text is written before metadata, so a crash between the two leaves a text file with
            // no meta file; List and TryLoad both start from the meta file and ignore such
            // orphans.
            WriteAtomicText(textPath, stored);
            WriteAtomicText(metaPath, JsonSerializer.Serialize(record, JsonOptions));
            try
            {
                // Pruning sorts and ages files by last-write time, so this pins it to CreatedUtc
                // from the injected TimeProvider rather than the file system's clock.
                File.SetLastWriteTimeUtc(metaPath, record.CreatedUtc.UtcDateTime);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort only: wall-clock adjustments must not fail an already-committed spill.
            }

            // Trims this conversation right after the new output lands, while still holding its
            // lock; the new file has the newest timestamp, so it survives the count cap.
            PruneConversationLocked(dir);
        }

        // Called after the conversation lock is released, so the root gate is never taken while
        // holding a conversation lock; Prune takes them in the opposite nesting.
        MaybePruneRoot();
        return (record, stored);
    }

    public ToolOutputSliceResult? Slice(string conversationId, string outputId, int startLine = 1, int lineCount = 120, int maxChars = 10000)
    {
        var loaded = TryLoad(conversationId, outputId);
        if (loaded is null)
            return null;
        var (record, raw) = loaded.Value;
        var lines = ToolOutputSpillHelpers.SplitLines(raw);
        return ToolOutputSpillHelpers.BuildSlice(record, lines, startLine, lineCount, maxChars);
    }

    public ToolOutputSearchResult? Search(
        string conversationId,
        string outputId,
        string pattern,
        bool regex = false,
        int maxMatches = 50,
        int contextLines = 1)
    {
        var loaded = TryLoad(conversationId, outputId);
        if (loaded is null)
            return null;
        var (record, raw) = loaded.Value;
        var lines = ToolOutputSpillHelpers.SplitLines(raw);
        return ToolOutputSpillHelpers.BuildSearch(record, lines, pattern, regex, maxMatches, contextLines);
    }

    public IReadOnlyList<ToolOutputSpillRecord> List(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            return Array.Empty<ToolOutputSpillRecord>();
        lock (LockForConversation(conversationId))
        {
            var dir = EnsureConversationDirectory(conversationId, create: false);
            if (dir is null)
                return Array.Empty<ToolOutputSpillRecord>();
            // Computed once per listing; it is only applied below when MaxRetainedAge is positive.
            var cutoff = _time.GetUtcNow() - _options.MaxRetainedAge;
            var list = new List<ToolOutputSpillRecord>();
            foreach (var metaFile in Directory.EnumerateFiles(dir, "*.meta.json", SearchOption.TopDirectoryOnly))
            {
                // Reparse points are skipped rather than thrown on, so one bad entry does not hide
                // the others.
                if (IsReparsePoint(metaFile))
                    continue;
                try
                {
                    var record = JsonSerializer.Deserialize<ToolOutputSpillRecord>(File.ReadAllText(metaFile), JsonOptions);
                    if (record is null)
                        continue;
                    // Folder names keep only 24 hex characters of the hash, so this comparison
                    // drops any record whose stored id differs from the caller's.
                    if (!string.Equals(record.ConversationId, conversationId, StringComparison.Ordinal))
                        continue;
                    if (_options.MaxRetainedAge > TimeSpan.Zero && record.CreatedUtc < cutoff)
                        continue;
                    var textPath = Path.Combine(dir, record.OutputId + ".txt");
                    // A meta file whose text file is missing, for example after a partial write or
                    // prune, is left out of the listing.
                    if (!File.Exists(textPath) || IsReparsePoint(textPath))
                        continue;
                    list.Add(record);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }

            // Newest first; ties keep no defined order.
            return list.OrderByDescending(static r => r.CreatedUtc).ToArray();
        }
    }

    public void ClearConversation(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            return;
        lock (LockForConversation(conversationId))
        {
            var dir = EnsureConversationDirectory(conversationId, create: false);
            if (dir is not null)
                TryDeleteDirectory(dir);
        }
    }

    /// <summary>Prunes every conversation directory under the root (opportunistic).</summary>
    public void Prune()
    {
        lock (_rootPruneGate)
        {
            // Stamped before pruning so a concurrent MaybePruneRoot sees a fresh timestamp and
            // skips its own pass.
            _lastRootPruneUtc = _time.GetUtcNow();
            PruneRootUnlocked();
            if (!Directory.Exists(_rootDirectory) || IsReparsePoint(_rootDirectory))
                return;
            foreach (var convDir in Directory.EnumerateDirectories(_rootDirectory, "conv-*", SearchOption.TopDirectoryOnly))
            {
                if (IsReparsePoint(convDir))
                    continue;
                var convName = Path.GetFileName(convDir);
                var convLock = _convLocks.GetOrAdd(convName, static _ => new object());
                lock (convLock)
                {
                    // Rechecked under the lock because a concurrent ClearConversation may have
                    // removed or replaced the folder after enumeration.
                    if (!Directory.Exists(convDir) || IsReparsePoint(convDir))
                        continue;
                    PruneConversationLocked(convDir);
                }
            }
        }
    }

    private (ToolOutputSpillRecord Record, string RawOutput)? TryLoad(string conversationId, string outputId)
    {
        // Ids that fail IsSafeOutputId are rejected before they are used to build file paths.
        if (string.IsNullOrWhiteSpace(conversationId) || !ToolOutputSpillHelpers.IsSafeOutputId(outputId))
            return null;
        lock (LockForConversation(conversationId))
        {
            var dir = EnsureConversationDirectory(conversationId, create: false);
            if (dir is null)
                return null;
            var metaPath = Path.Combine(dir, outputId + ".meta.json");
            var textPath = Path.Combine(dir, outputId + ".txt");
            if (!File.Exists(metaPath) || !File.Exists(textPath) || IsReparsePoint(metaPath) || IsReparsePoint(textPath))
                return null;
            try
            {
                var record = JsonSerializer.Deserialize<ToolOutputSpillRecord>(File.ReadAllText(metaPath), JsonOptions);
                if (record is null || !string.Equals(record.ConversationId, conversationId, StringComparison.Ordinal))
                    return null;
                // Expired outputs read as absent even if pruning has not yet deleted them.
                if (_options.MaxRetainedAge > TimeSpan.Zero
                    && record.CreatedUtc < _time.GetUtcNow() - _options.MaxRetainedAge)
                    return null;
                var raw = File.ReadAllText(textPath);
                return (record, raw);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    private object LockForConversation(string conversationId) =>
        _convLocks.GetOrAdd(ConversationDirName(conversationId), static _ => new object());

    private static string ConversationDirName(string conversationId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(conversationId));
        // Uses the first 24 hex characters, 12 bytes of the SHA-256 digest, so any conversation id
        // maps to a fixed-length folder name.
        return "conv-" + Convert.ToHexString(hash).ToLowerInvariant()[..24];
    }

    private string? EnsureConversationDirectory(string conversationId, bool create)
    {
        var path = Path.Combine(_rootDirectory, ConversationDirName(conversationId));
        if (!Directory.Exists(path))
        {
            if (!create)
                return null;
            Directory.CreateDirectory(path);
        }

        // Runs for existing and newly created folders alike, throwing IOException instead of
        // returning a path that is a reparse point.
        RejectReparsePoint(path);
        return path;
    }

    private void PruneConversationLocked(string convDir)
    {
        try
        {
            var nowUtc = _time.GetUtcNow().UtcDateTime;
            // At least one output is always kept per conversation, even when
            // MaxOutputsPerConversation is zero or negative.
            var cap = Math.Max(1, _options.MaxOutputsPerConversation);
            var cutoff = _options.MaxRetainedAge > TimeSpan.Zero ? nowUtc - _options.MaxRetainedAge : DateTime.MinValue;
            // Newest first by last-write time, with name as tie-breaker so the order is
            // deterministic. With a cap of 3 and five meta files, the two oldest fall past Skip(3)
            // and are deleted.
            var files = new DirectoryInfo(convDir)
                .EnumerateFiles("*.meta.json", SearchOption.TopDirectoryOnly)
                .Where(static f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(static f => f.LastWriteTimeUtc)
                .ThenBy(static f => f.Name, StringComparer.Ordinal)
                .ToList();
            foreach (var meta in files.Skip(cap))
            {
                // Strips the 10-character suffix, for example out_abc.meta.json becomes out_abc,
                // to find the matching text file.
                var outputId = meta.Name[..^".meta.json".Length];
                TryDeleteFile(meta.FullName);
                TryDeleteFile(Path.Combine(convDir, outputId + ".txt"));
            }

            if (_options.MaxRetainedAge > TimeSpan.Zero)
            {
                // The age check only looks at files kept by the cap, since the rest were already
                // deleted above.
                foreach (var meta in files.Take(cap))
                {
                    if (meta.LastWriteTimeUtc >= cutoff)
                        continue;
                    var outputId = meta.Name[..^".meta.json".Length];
                    TryDeleteFile(meta.FullName);
                    TryDeleteFile(Path.Combine(convDir, outputId + ".txt"));
                }
            }

            // Hands leftover temporary files from WriteAtomicText to ManagedScratch.PruneFiles
            // with keepNewest 0 and a one-hour minimum age, so a write still in progress is not
            // disturbed.
            ManagedScratch.PruneFiles(convDir, "*.tmp", keepNewest: 0, maxAge: TimeSpan.FromHours(1), nowUtc: nowUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void MaybePruneRoot()
    {
        var now = _time.GetUtcNow();
        lock (_rootPruneGate)
        {
            // Skips only when the last prune is less than 60 seconds ago and not in the future; if
            // the clock moved backwards, the prune runs and resets the timestamp.
            if (now - _lastRootPruneUtc < RootPruneInterval && now >= _lastRootPruneUtc)
                return;
            _lastRootPruneUtc = now;
            PruneRootUnlocked();
        }
    }

    private void PruneRootUnlocked()
    {
        try
        {
            var nowUtc = _time.GetUtcNow().UtcDateTime;
            // At least one conversation folder is always allowed.
            var maxDirs = Math.Max(1, _options.MaxRetainedConversationDirectories);
            // When no age limit is configured, folders are given a 24-hour minimum age instead.
            var minAge = _options.MaxRetainedAge > TimeSpan.Zero ? _options.MaxRetainedAge : TimeSpan.FromHours(24);
            ManagedScratch.PruneDirectories(
                _rootDirectory,
                "conv-*",
                keepNewest: maxDirs,
                maxAge: minAge,
                nowUtc: nowUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void WriteAtomicText(string targetPath, string content)
    {
        var dir = Path.GetDirectoryName(targetPath)!;
        // Temp name is hidden, unique per write and ends in .tmp, so it matches the *.tmp cleanup
        // in PruneConversationLocked if a write is abandoned.
        var temp = Path.Combine(dir, "." + Path.GetFileName(targetPath) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllText(temp, content, Encoding.UTF8);
            // The replace happens within the same folder, so readers see either the old file or
            // the complete new one.
            File.Move(temp, targetPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and this does nothing; after
            // a failure it removes the partial temp while the exception still propagates.
            TryDeleteFile(temp);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            // Recursive delete is refused on a reparse point, so it never follows a link out of
            // the spill root.
            if (Directory.Exists(path) && !IsReparsePoint(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // Any failure, including a missing path, counts as not a reparse point; callers rely
            // on separate existence checks.
            return false;
        }
    }

    private static void RejectReparsePoint(string path)
    {
        if (IsReparsePoint(path))
            throw new IOException($"Refusing to traverse reparse point '{path}'.");
    }
}
