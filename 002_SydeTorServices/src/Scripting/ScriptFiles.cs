/*
 * Exposes file operations for a script, with every path resolved through an injected workspace
 * object. Each public operation first checks the cancellation token and resolves the path through
 * the workspace, which throws if none was configured. It then runs the matching System.IO call and
 * reports a short activity message through an optional callback. Byte and text writes and Copy
 * first check an optional size quota over the whole workspace root. They then create any missing
 * parent directory before writing.
 */
using System.Text;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Scripting;

/// <summary>
/// Publishes the invoking service's existing, sandboxed file workspace to an authored program. This is
/// deliberately not a general filesystem: every path resolves through <see cref="IServiceFileWorkspace"/>
/// (the same root and traversal checks as the built-in <c>Files.*</c> builder).
/// </summary>
public sealed class ScriptFiles
{
    /// <summary>
    /// Text is written without a byte-order mark, so the UTF-8 byte count used for the quota
    /// matches the bytes actually written.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly IServiceFileWorkspace? _workspace;
    private readonly CancellationToken _cancellation;
    private readonly Action<string>? _activity;
    private readonly long? _maxWorkspaceBytes;

    public ScriptFiles(
        IServiceFileWorkspace? workspace,
        CancellationToken cancellation,
        Action<string>? activity = null,
        long? maxWorkspaceBytes = null)
    {
        _workspace = workspace;
        _cancellation = cancellation;
        _activity = activity;
        // A null, zero or negative limit is stored as null, which turns the quota check off; for
        // example, 0 becomes null.
        _maxWorkspaceBytes = maxWorkspaceBytes is > 0 ? maxWorkspaceBytes : null;
    }

    /// <summary>
    /// Recursively sums the sizes of all files under the root and adds the incoming size. Example:
    /// the root holds a.txt (600 bytes) and b.txt (300 bytes) with a 1000-byte limit. Writing 500
    /// bytes to a.txt gives 300 + 500 = 800, which passes. Writing 500 bytes to c.txt gives 900 +
    /// 500 = 1400, which throws.
    /// </summary>
    private void EnsureQuota(string resolvedPath, long incomingBytes)
    {
        if (_maxWorkspaceBytes is not { } limit)
        {
            return;
        }

        var root = RequireWorkspace().Root;
        if (!Directory.Exists(root))
        {
            // No root directory means there are no files to count yet.
            return;
        }

        var used = 0L;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = new FileInfo(file);
                // The target file is left out because the write replaces it, so overwriting a file
                // counts only the new size. The comparison ignores case.
                if (!string.Equals(info.FullName, resolvedPath, StringComparison.OrdinalIgnoreCase))
                {
                    used += info.Length;
                }
            }
            catch (FileNotFoundException)
            {
                // Raced deletion is not actionable; the file no longer contributes.
            }
        }

        // A total exactly equal to the limit is still allowed.
        if (used + incomingBytes > limit)
        {
            throw new InvalidOperationException(
                $"This app's file workspace is full ({used + incomingBytes:N0} bytes would exceed the " +
                $"{limit:N0}-byte limit). Delete files you no longer need with Files.Delete, or keep less data on disk.");
        }
    }

    public string Root => RequireWorkspace().Root;

    public bool Exists(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        var resolved = Resolve(path);
        var exists = File.Exists(resolved) || Directory.Exists(resolved);
        // Observe runs only after the filesystem call returns, so a failed call reports no
        // activity.
        Observe($"checked {Display(path)}");
        return exists;
    }

    public long GetLength(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        var length = new FileInfo(Resolve(path)).Length;
        Observe($"inspected {Display(path)} ({length} bytes)");
        return length;
    }

    public async Task<byte[]> ReadAllBytesAsync(string path)
    {
        // Cancellation is checked in Resolve and is also passed into the file API, so the read can
        // stop partway through.
        var bytes = await File.ReadAllBytesAsync(Resolve(path), _cancellation).ConfigureAwait(false);
        Observe($"read {Display(path)} ({bytes.Length} bytes)");
        return bytes;
    }

    public async Task<string> ReadAllTextAsync(string path)
    {
        var text = await File.ReadAllTextAsync(Resolve(path), Encoding.UTF8, _cancellation).ConfigureAwait(false);
        Observe($"read {Display(path)} ({text.Length} chars)");
        return text;
    }

    public async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var resolved = Resolve(path);
        EnsureQuota(resolved, bytes.Length);
        EnsureParentDirectory(resolved);
        await File.WriteAllBytesAsync(resolved, bytes, _cancellation).ConfigureAwait(false);
        Observe($"wrote {Display(path)} ({bytes.Length} bytes)");
    }

    public async Task WriteAllTextAsync(string path, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var resolved = Resolve(path);
        // The quota uses the UTF-8 byte count, while the activity message reports the character
        // count.
        EnsureQuota(resolved, Encoding.UTF8.GetByteCount(text));
        EnsureParentDirectory(resolved);
        await File.WriteAllTextAsync(resolved, text, Utf8NoBom, _cancellation).ConfigureAwait(false);
        Observe($"wrote {Display(path)} ({text.Length} chars)");
    }

    public string[] ListFiles(string path = ".", string pattern = "*", bool recursive = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        var effectivePattern = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern;
        var patternDirectory = Path.GetDirectoryName(effectivePattern);
        var directory = Resolve(string.IsNullOrEmpty(patternDirectory) ? path : Path.Combine(path, patternDirectory));
        var files = Directory.GetFiles(directory, Path.GetFileName(effectivePattern),
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        Observe($"listed {Display(path)} ({files.Length} files)");
        return files;
    }

    public void CreateDirectory(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Resolve(path));
        Observe($"created directory {Display(path)}");
    }

    public void Copy(string sourcePath, string destinationPath, bool overwrite = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        var destination = Resolve(destinationPath);
        // The source file's length is the incoming size. An existing destination is excluded from
        // the count, so overwriting counts only the source.
        EnsureQuota(destination, new FileInfo(Resolve(sourcePath)).Length);
        EnsureParentDirectory(destination);
        File.Copy(Resolve(sourcePath), destination, overwrite);
        Observe($"copied {Display(sourcePath)} to {Display(destinationPath)}");
    }

    public void Move(string sourcePath, string destinationPath, bool overwrite = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        var destination = Resolve(destinationPath);
        // Move does not check the quota.
        EnsureParentDirectory(destination);
        File.Move(Resolve(sourcePath), destination, overwrite);
        Observe($"moved {Display(sourcePath)} to {Display(destinationPath)}");
    }

    /// <summary>
    /// A path that does not exist is not an error and is still reported. A directory is removed
    /// only if it is empty, because the delete is not recursive.
    /// </summary>
    public void Delete(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        var resolved = Resolve(path);
        if (File.Exists(resolved))
        {
            File.Delete(resolved);
        }
        else if (Directory.Exists(resolved))
        {
            Directory.Delete(resolved, recursive: false);
        }

        Observe($"deleted {Display(path)}");
    }

    /// <summary>
    /// Root and every path operation go through this call, so a host without a workspace fails on
    /// the first access.
    /// </summary>
    private IServiceFileWorkspace RequireWorkspace() => _workspace
        ?? throw new InvalidOperationException("This host did not configure an authored-service file workspace.");

    private string Resolve(string path)
    {
        _cancellation.ThrowIfCancellationRequested();
        return RequireWorkspace().Resolve(path);
    }

    private static void EnsureParentDirectory(string path)
    {
        // GetDirectoryName yields null or empty for a root path, and then nothing is created.
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }
    }

    private void Observe(string message) => _activity?.Invoke(message);

    /// <summary>
    /// Trims the path and cuts it to 160 characters for activity messages. A null path shows as
    /// empty.
    /// </summary>
    private static string Display(string path)
    {
        var value = path?.Trim() ?? "";
        return value.Length <= 160 ? value : value[..160];
    }
}
