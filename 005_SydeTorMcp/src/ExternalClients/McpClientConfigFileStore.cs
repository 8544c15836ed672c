/*
 * Reads an app's settings file into a snapshot of its raw bytes, decoded text, UTF-8 BOM flag and
 * newline style. It follows links to their final target first. It reports a problem instead of
 * guessing when the path is a folder or the file is oversized, UTF-16-marked or not strict UTF-8.
 * Update runs read, the caller's edit and one write attempt, up to three times. Each write stages
 * the new bytes beside the target and checks that the target still holds the snapshot's bytes. It
 * then saves a backup of those bytes and swaps the staged file in. When the file changed
 * meanwhile, the attempt yields null and the next pass edits fresh content.
 */
using System.Globalization;
using System.Text;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Reads personal client settings files safely and writes them without disturbing their encoding or newline style.
/// </summary>
public sealed class McpClientConfigFileStore
{
    /// <summary>
    /// The most an app's personal settings file is ever expected to hold; anything larger is not edited.
    /// </summary>
    public const long MaximumFileBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Malformed bytes make decoding throw instead of turning into replacement characters. The
    /// encoder adds no BOM of its own, so Encode alone decides whether one is written.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    // A file can change between reading it and committing the replacement.
    private const int MaximumAttempts = 3;

    private readonly string _backupLabel;
    private readonly TimeProvider _time;

    public McpClientConfigFileStore(string backupLabel = "mcp", TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupLabel);
        // The label becomes part of every backup file name, so this keeps path separators and
        // other characters out of those names.
        if (!backupLabel.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new ArgumentException("Use only letters, digits, '-' and '_'.", nameof(backupLabel));
        }

        _backupLabel = backupLabel;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Reads <paramref name="path"/> for inspection or editing. A file that cannot be read safely is
    /// reported through <see cref="McpClientConfigSnapshot.Problem"/> rather than replaced with an empty document.
    /// </summary>
    public McpClientConfigSnapshot Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string effectivePath;

        try
        {
            // The path is made absolute before link resolution, so a relative path is taken from
            // the current directory. A broken link throws here and is reported through the
            // snapshot.
            effectivePath = ResolveEffectivePath(Path.GetFullPath(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The original path is reported because no effective path could be worked out.
            return Unreadable(path, "The settings file could not be opened: " + error.Message);
        }

        try
        {
            if (Directory.Exists(effectivePath))
            {
                return Unreadable(effectivePath, "The settings path is a folder, not a file.");
            }

            if (!File.Exists(effectivePath))
            {
                // A missing file is not a problem: Exists is false and the bytes are empty, so
                // Update takes the create-new branch in TryWrite.
                return new McpClientConfigSnapshot(effectivePath, Exists: false, Array.Empty<byte>(), Content: null, HasUtf8Bom: false, NewLine: "\n", Problem: null);
            }

            byte[] bytes;
            // Sharing read, write and delete keeps this read from blocking the app that owns the
            // file.
            using (var stream = new FileStream(effectivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The length is checked before the buffer is allocated; the limit is 8 × 1024 ×
                // 1024 = 8,388,608 bytes.
                if (stream.Length > MaximumFileBytes)
                {
                    return Unreadable(effectivePath, "The settings file is unexpectedly large, so it was left unchanged.");
                }

                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }

            // FF FE and FE FF are UTF-16 byte order marks. The bytes are kept in the snapshot even
            // though the file is refused.
            if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
            {
                return Unreadable(effectivePath, "The settings file uses a text encoding other than UTF-8, so it was left unchanged.", bytes);
            }

            // The BOM is stripped before decoding so the text does not start with U+FEFF, and it
            // is remembered so Encode can put it back.
            var hasBom = bytes.AsSpan().StartsWith(Utf8Bom);

            string content;

            try
            {
                content = StrictUtf8.GetString(hasBom ? bytes.AsSpan(Utf8Bom.Length) : bytes);
            }
            catch (DecoderFallbackException)
            {
                return Unreadable(effectivePath, "The settings file is not valid UTF-8 text, so it was left unchanged.", bytes);
            }

            // The snapshot keeps the exact bytes read, which TryWrite later compares against the
            // disk to detect a concurrent change.
            return new McpClientConfigSnapshot(effectivePath, Exists: true, bytes, content, hasBom, DetectNewLine(content), Problem: null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Unreadable(effectivePath, "The settings file could not be read: " + error.Message);
        }
    }

    /// <summary>
    /// Applies <paramref name="edit"/> to the freshest settings file. It says <see cref="McpClientConfigWriteOutcome.Refused"/>
    /// when the file cannot be read safely or the edit refuses, rather than changing the file.
    /// </summary>
    public McpClientConfigWriteResult Update(string path, Func<McpClientConfigSnapshot, McpClientConfigEdit> edit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(edit);

        // The latest resolved path is tracked so the final failure message names the file that was
        // actually tried.
        var target = path;

        for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
        {
            // Each attempt resolves and reads again, so the edit delegate can run up to three
            // times, each time with a newer snapshot.
            var snapshot = Read(path);
            target = snapshot.Path;

            if (snapshot.Problem is not null)
            {
                return new McpClientConfigWriteResult(McpClientConfigWriteOutcome.Refused, snapshot.Path, BackupPath: null, snapshot.Problem);
            }

            var result = edit(snapshot);

            switch (result.Outcome)
            {
                case McpClientConfigEditOutcome.Unchanged:
                    return new McpClientConfigWriteResult(McpClientConfigWriteOutcome.Unchanged, snapshot.Path, BackupPath: null, Problem: null);

                case McpClientConfigEditOutcome.Refused:
                    return new McpClientConfigWriteResult(McpClientConfigWriteOutcome.Refused, snapshot.Path, BackupPath: null, result.Problem);
            }

            // A Changed edit with null content writes an empty file. The original file's BOM
            // choice is carried into the new bytes.
            var write = TryWrite(snapshot, Encode(result.Content ?? string.Empty, snapshot.HasUtf8Bom));

            // Null means the file changed under us; the loop goes round and reads it again.
            if (write is not null)
            {
                return write;
            }
        }

        // Reached only after all three attempts found the file changed.
        return new McpClientConfigWriteResult(
            McpClientConfigWriteOutcome.Failed,
            target,
            BackupPath: null,
            "The settings file kept changing while it was being saved. Close the app that uses it and try again.");
    }

    /// <summary>
    /// One pass at committing <paramref name="bytes"/>. Returns <c>null</c> when the file changed underneath
    /// us and the caller should read it again, which is what keeps a concurrent edit from being overwritten
    /// by stale content.
    /// </summary>
    private McpClientConfigWriteResult? TryWrite(McpClientConfigSnapshot snapshot, byte[] bytes)
    {
        var target = snapshot.Path;
        var directory = Path.GetDirectoryName(target)!;
        // Staging in the same folder keeps the final move or replace within one volume. The GUID
        // name plus CreateNew means an existing file is never reused.
        var staging = Path.Combine(directory, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        string? backup = null;
        var committed = false;

        try
        {
            // Needed when the target does not exist yet and its folder may be missing too.
            Directory.CreateDirectory(directory);

            using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            if (!snapshot.Exists)
            {
                // Someone created the file after it was read as missing, so the snapshot is stale
                // and a fresh read is needed.
                if (File.Exists(target))
                {
                    return null;
                }

                try
                {
                    File.Move(staging, target, overwrite: false);
                }
                catch (IOException) when (File.Exists(target))
                {
                    return null;
                }

                committed = true;
                return new McpClientConfigWriteResult(McpClientConfigWriteOutcome.Changed, target, BackupPath: null, Problem: null);
            }

            // Copies the target's Unix permissions onto the staged file before it takes the
            // target's place, so the replacement keeps them.
            CopyUnixMode(target, staging);

            // ReadCurrentBytes yields empty for an oversized file, which differs from any
            // non-empty snapshot and so also leads to a retry.
            if (!ReadCurrentBytes(target).AsSpan().SequenceEqual(snapshot.Bytes))
            {
                return null;
            }

            // The backup is written only after the check passes, and the finally block deletes it
            // again if the replace does not complete.
            backup = WriteBackup(target, snapshot.Bytes);
            ReplaceWithRetry(staging, target);
            committed = true;

            return new McpClientConfigWriteResult(McpClientConfigWriteOutcome.Changed, target, backup, Problem: null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new McpClientConfigWriteResult(
                McpClientConfigWriteOutcome.Failed,
                target,
                BackupPath: null,
                "The settings file could not be saved: " + error.Message);
        }
        finally
        {
            // Runs on every path. After a successful move the staging file no longer exists, so
            // this does nothing.
            TryDelete(staging);

            if (!committed && backup is not null)
            {
                TryDelete(backup);
            }
        }
    }

    /// <summary>
    /// Saves the prior bytes next to the settings file under a timestamped name, numbering it when that name is taken.
    /// </summary>
    private string WriteBackup(string target, byte[] originalBytes)
    {
        // The stamp has one-second resolution, so a second backup within the same second gets a
        // "-2" suffix, then "-3", and so on.
        var timestamp = _time.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var number = 1;

        while (true)
        {
            var name = number == 1
                ? $"{Path.GetFileName(target)}.{_backupLabel}-backup-{timestamp}.bak"
                : $"{Path.GetFileName(target)}.{_backupLabel}-backup-{timestamp}-{number}.bak";
            var path = Path.Combine(Path.GetDirectoryName(target)!, name);

            try
            {
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(originalBytes);
                    stream.Flush(flushToDisk: true);
                }

                CopyUnixMode(target, path);
                return path;
            }
            catch (IOException) when (File.Exists(path) && number < 100)
            {
                number++;
            }
        }
    }

    /// <summary>
    /// Up to five tries, sleeping 40, 80, 120 and 160 ms between them; a fifth failure propagates
    /// to TryWrite's catch.
    /// </summary>
    private static void ReplaceWithRetry(string tempPath, string target)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    File.Replace(tempPath, target, destinationBackupFileName: null);
                }
                else
                {
                    File.Move(tempPath, target, overwrite: true);
                }

                return;
            }
            catch (Exception error) when (attempt < 5 && error is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(40 * attempt));
            }
        }
    }

    /// <summary>
    /// Used only for the stale-content comparison, so an oversized file returns empty instead of
    /// being read.
    /// </summary>
    private static byte[] ReadCurrentBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        if (stream.Length > MaximumFileBytes)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);

        return bytes;
    }

    /// <summary>
    /// Skipped on Windows. Errors are swallowed, leaving the destination with its default mode.
    /// </summary>
    private static void CopyUnixMode(string source, string destination)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(destination, File.GetUnixFileMode(source));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// A null LinkTarget means the path is not a link. Otherwise chains of links are followed to
    /// the last target, and a dangling link throws, so Read reports it instead of creating a new
    /// file.
    /// </summary>
    private static string ResolveEffectivePath(string fullPath)
    {
        var info = new FileInfo(fullPath);

        if (info.LinkTarget is null)
        {
            return fullPath;
        }

        var resolved = info.ResolveLinkTarget(returnFinalTarget: true)
            ?? throw new IOException("The settings file is a link that could not be followed.");

        if (!resolved.Exists)
        {
            throw new IOException("The settings file is a link to a file that does not exist.");
        }

        return resolved.FullName;
    }

    private static byte[] Encode(string content, bool withBom)
    {
        var body = StrictUtf8.GetBytes(content);

        if (!withBom)
        {
            return body;
        }

        // The BOM is prepended only when the file read had one, so a file keeps its original form.
        return [.. Utf8Bom, .. body];
    }

    /// <summary>
    /// The first newline decides the style: "a\r\nb" finds '\n' at index 2 with '\r' at index 1,
    /// giving "\r\n". No newline, or one at index 0, gives "\n".
    /// </summary>
    private static string DetectNewLine(string content)
    {
        var index = content.IndexOf('\n');

        return index > 0 && content[index - 1] == '\r' ? "\r\n" : "\n";
    }

    /// <summary>
    /// Exists is true so no caller takes the create-new path for a file that is really present. The
    /// Problem makes Update refuse.
    /// </summary>
    private static McpClientConfigSnapshot Unreadable(string path, string problem, byte[]? bytes = null)
        => new(path, Exists: true, bytes ?? Array.Empty<byte>(), Content: null, HasUtf8Bom: false, NewLine: "\n", Problem: problem);

    /// <summary>
    /// Cleanup only: failures are ignored so they cannot replace the real result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
