/*
 * Lists and reads files under a root directory, refusing any path that leaves the root or passes
 * through a link, a reparse point or an entry of the wrong kind. ReadFiles and EnumerateFiles both
 * resolve the root with NormalizeRoot and walk it with EnumerateCore; ReadFiles also reads each
 * yielded path through TryReadCore, and TryReadFile reads a single path the same way. Filesystem
 * errors of the kinds named by Unavailable are swallowed, so the entry is skipped or the call
 * returns false or nothing. Cancellation is checked between steps and surfaces as an exception.
 */
using System.Collections;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Agent.Runtime;

/// <summary>Shared bounded source reader for grounding and discovery.</summary>
public static class ConfinedCodebaseFiles
{
    /// <summary>
    /// An iterator, so the null checks, the cancellation check and root resolution run only when
    /// enumeration starts; files whose read fails are dropped silently.
    /// </summary>
    public static IEnumerable<CodebaseFileText> ReadFiles(
        string root,
        Func<string, bool> allowedFile,
        Func<string, bool> ignoredDirectory,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(allowedFile);
        ArgumentNullException.ThrowIfNull(ignoredDirectory);
        ct.ThrowIfCancellationRequested();
        // A blank or unusable root gives an empty sequence; a null root throws, because
        // NormalizeRoot checks it before its try block.
        var physicalRoot = NormalizeRoot(root);
        if (physicalRoot is null) yield break;
        foreach (var path in EnumerateCore(physicalRoot, allowedFile, ignoredDirectory, ct))
        {
            if (TryReadCore(physicalRoot, path, out var item, ct))
                yield return item!;
        }
    }

    /// <summary>
    /// Runs the same walk as ReadFiles but yields only paths, without reading any content.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(
        string root,
        Func<string, bool> allowedFile,
        Func<string, bool> ignoredDirectory,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(allowedFile);
        ArgumentNullException.ThrowIfNull(ignoredDirectory);
        ct.ThrowIfCancellationRequested();
        var physicalRoot = NormalizeRoot(root);
        if (physicalRoot is null) yield break;
        foreach (var path in EnumerateCore(physicalRoot, allowedFile, ignoredDirectory, ct))
            yield return path;
    }

    /// <summary>
    /// A relative path is resolved by Path.GetFullPath against the process's current directory, not
    /// against root, and must still land inside root to be read.
    /// </summary>
    public static bool TryReadFile(string root, string path, out CodebaseFileText? result, CancellationToken ct = default)
    {
        result = null;
        ct.ThrowIfCancellationRequested();
        var physicalRoot = NormalizeRoot(root);
        return physicalRoot is not null && TryReadCore(physicalRoot, path, out result, ct);
    }

    private static string? NormalizeRoot(string root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (string.IsNullOrWhiteSpace(root)) return null;
        try
        {
            // Trimming the trailing separator lets OrdinaryPath append exactly one: "/repo/"
            // becomes "/repo", and its prefix base becomes "/repo/".
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (!OrdinaryEntry(full, true)) return null;
            var physical = PhysicalPathIdentity.Resolve(full);
            // Every ancestor up to the filesystem root must be an ordinary directory, so a root
            // reached through a linked parent is refused.
            return OrdinaryAncestorChain(physical) ? physical : null;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return null;
        }
    }

    private static IEnumerable<string> EnumerateCore(
        string root,
        Func<string, bool> allowedFile,
        Func<string, bool> ignoredDirectory,
        CancellationToken ct)
    {
        // Depth-first walk with an explicit stack; output order follows the stack and is not
        // sorted.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            ct.ThrowIfCancellationRequested();
            // Each popped directory is checked again because the tree may change between push and
            // pop.
            if (!OrdinaryPath(root, directory, true)) continue;
            string[] entries;
            // An unreadable directory is skipped instead of ending the walk.
            try { entries = Directory.GetFileSystemEntries(directory); }
            catch (Exception ex) when (Unavailable(ex)) { continue; }
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                // An ordinary directory is only descended into, never yielded; a link fails both
                // the directory and the file checks and is dropped.
                if (OrdinaryPath(root, entry, true))
                {
                    if (!ignoredDirectory(entry)) pending.Push(entry);
                }
                else if (OrdinaryPath(root, entry, false) && allowedFile(entry))
                    yield return entry;
            }
        }
    }

    /// <summary>
    /// The path is checked before and after reading, so a file replaced by a link during the read
    /// is not returned.
    /// </summary>
    private static bool TryReadCore(string root, string path, out CodebaseFileText? result, CancellationToken ct)
    {
        result = null;
        ct.ThrowIfCancellationRequested();
        try
        {
            var full = Path.GetFullPath(path);
            if (!OrdinaryPath(root, full, false)) return false;
            var text = File.ReadAllText(full);
            ct.ThrowIfCancellationRequested();
            if (!OrdinaryPath(root, full, false)) return false;
            // Builds a root-relative key with forward slashes, e.g. root "/repo" and file
            // "/repo/src/a.cs" give "src/a.cs".
            result = new(Path.GetRelativePath(root, full).Replace(Path.DirectorySeparatorChar, '/'), text);
            return true;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return false;
        }
    }

    private static bool OrdinaryPath(string root, string path, bool directory)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Matching against root plus a separator keeps a sibling such as "/repo-old" from
            // passing as inside "/repo".
            var base_ = Path.EndsInDirectorySeparator(root)
                ? root : root + Path.DirectorySeparatorChar;
            if (!full.Equals(root, StringComparison.Ordinal) &&
                !full.StartsWith(base_, StringComparison.Ordinal))
                return false;
            var relative = Path.GetRelativePath(root, full);
            // A second containment check on the relative form rejects any path that climbs out
            // through "..".
            if (Path.IsPathRooted(relative) || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                return false;
            // The root itself is checked on every call, so a root replaced by a link mid-walk
            // stops all further results.
            if (!OrdinaryEntry(root, true)) return false;
            // The root itself counts only as a directory, never as a file.
            if (relative == ".")
                return directory;
            var parts = relative.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            var walk = root;
            for (var i = 0; i < parts.Length; i++)
            {
                walk = Path.Combine(walk, parts[i]);
                // Intermediate components must be directories and the last must match the
                // requested kind, e.g. "src/a.cs" as a file checks "src" as a directory and "a.cs"
                // as a file.
                if (!OrdinaryEntry(walk, i != parts.Length - 1 || directory)) return false;
            }
            return true;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return false;
        }
    }

    private static bool OrdinaryAncestorChain(string path)
    {
        // Path.GetDirectoryName returns null at the filesystem root, which ends the loop.
        for (var current = path; !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            if (!OrdinaryEntry(current, true)) return false;
        }
        return true;
    }

    private static bool OrdinaryEntry(string path, bool directory)
    {
        try
        {
            FileSystemInfo info = directory
                ? new DirectoryInfo(path) : new FileInfo(path);
            // Refresh discards any cached state so the checks see the entry as it is now.
            info.Refresh();
            return info.Exists
                && info.LinkTarget is null
                && (info.Attributes & FileAttributes.ReparsePoint) == 0
                && ((info.Attributes & FileAttributes.Directory) != 0) == directory;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Exceptions of these kinds mean the entry is skipped; any other exception, including
    /// cancellation, propagates.
    /// </summary>
    private static bool Unavailable(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or NotSupportedException or
            ArgumentException;
}
