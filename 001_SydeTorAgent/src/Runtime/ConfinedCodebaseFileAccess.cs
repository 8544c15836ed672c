/*
 * Reads source files under a workspace root while refusing to pass through links or reparse points
 * at any level. The root is resolved once to a physical path. EnumerateCore then walks directories
 * depth-first, and TryReadCore reads each candidate. Both re-validate every path component through
 * OrdinaryPath and OrdinaryEntry. Filesystem errors count as the entry being unavailable, so the
 * entry is skipped or the call returns false or nothing.
 */
using SydeTor.Abstractions.Processes;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// As built by TryReadCore, RelativePath is relative to the physical root and uses '/' separators,
/// and Text is the whole file content.
/// </summary>
public sealed record CodebaseFileText(
    string RelativePath,
    string Text);

/// <summary>
/// Reads a workspace by following physical ordinary files and directories only.
/// Paths and caller-supplied filters remain explicit constraints.
/// </summary>
public static class ConfinedCodebaseFiles
{
    /// <summary>
    /// Because this is an iterator, the argument checks and root resolution run only when
    /// enumeration starts, not at the call. Files that vanish or become links between listing and
    /// reading are skipped without error.
    /// </summary>
    public static IEnumerable<CodebaseFileText> ReadFiles(
        string? root,
        Func<string, bool> allowedFile,
        Func<string, bool> ignoredDirectory,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(allowedFile);
        ArgumentNullException.ThrowIfNull(ignoredDirectory);
        ct.ThrowIfCancellationRequested();
        string? physicalRoot = NormalizeRoot(root);
        if (physicalRoot is null)
            yield break;

        foreach (string file in EnumerateCore(
            physicalRoot, allowedFile, ignoredDirectory, ct))
            if (TryReadCore(physicalRoot, file, out CodebaseFileText? value, ct))
                yield return value!;
    }

    /// <summary>
    /// Yields full paths under the physical root without reading them. Reading a path later through
    /// TryReadFile repeats the confinement checks.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(
        string? root,
        Func<string, bool> allowedFile,
        Func<string, bool> ignoredDirectory,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(allowedFile);
        ArgumentNullException.ThrowIfNull(ignoredDirectory);
        ct.ThrowIfCancellationRequested();
        string? physicalRoot = NormalizeRoot(root);
        if (physicalRoot is null)
            yield break;

        foreach (string file in EnumerateCore(
            physicalRoot, allowedFile, ignoredDirectory, ct))
            yield return file;
    }

    /// <summary>
    /// TryReadCore resolves a relative path with GetFullPath against the process current directory,
    /// not the root. A path outside the root then simply fails.
    /// </summary>
    public static bool TryReadFile(
        string? root,
        string path,
        out CodebaseFileText? result,
        CancellationToken ct = default)
    {
        result = null;
        ct.ThrowIfCancellationRequested();
        string? physicalRoot = NormalizeRoot(root);
        return physicalRoot is not null && TryReadCore(
            physicalRoot, path, out result, ct);
    }

    /// <summary>
    /// A null root throws, while a blank or unusable root yields null so callers return nothing.
    /// The lexical root must itself be an ordinary directory, and after
    /// PhysicalPathIdentity.Resolve every ancestor up to the filesystem root must be one too.
    /// </summary>
    private static string? NormalizeRoot(string? root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (String.IsNullOrWhiteSpace(root))
            return null;
        try
        {
            string lexical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (!OrdinaryEntry(lexical, directory: true))
                return null;
            string physical = PhysicalPathIdentity.Resolve(lexical);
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
        // Uses an explicit stack rather than recursion, giving a depth-first walk in which
        // subdirectories are visited in reverse of their listing order.
        Stack<string> pending = [];
        pending.Push(root);
        while (pending.TryPop(out string? current))
        {
            ct.ThrowIfCancellationRequested();
            // Each directory is rechecked when popped, because it may have been replaced by a link
            // after it was pushed.
            if (!OrdinaryPath(root, current, directory: true))
                continue;
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(current);
            }
            catch (Exception ex) when (Unavailable(ex))
            {
                continue;
            }

            foreach (string entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries that are neither ordinary directories nor ordinary files, such as links,
                // fail both checks and are ignored. ignoredDirectory prunes a whole subtree.
                if (OrdinaryPath(root, entry, directory: true))
                {
                    if (!ignoredDirectory(entry))
                        pending.Push(entry);
                    continue;
                }
                if (OrdinaryPath(root, entry, directory: false) && allowedFile(entry))
                    yield return entry;
            }
        }
    }

    private static bool TryReadCore(
        string root,
        string path,
        out CodebaseFileText? result,
        CancellationToken ct)
    {
        result = null;
        ct.ThrowIfCancellationRequested();
        try
        {
            string full = Path.GetFullPath(path);
            if (!OrdinaryPath(root, full, directory: false))
                return false;

            // The check runs again after reading, so a file whose path became a link during the
            // read is rejected and its text discarded.
            string text = File.ReadAllText(full);
            ct.ThrowIfCancellationRequested();
            if (!OrdinaryPath(root, full, directory: false))
                return false;

            result = new CodebaseFileText(
                Path.GetRelativePath(root, full)
                    .Replace(Path.DirectorySeparatorChar, '/'), text);
            return true;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Validates one lexical descendant by components and rejects filesystem links at every level
    /// below the physical root, so a link swapped into the workspace cannot import outside material.
    /// </summary>
    private static bool OrdinaryPath(string root, string path, bool directory)
    {
        try
        {
            string full = Path.GetFullPath(path);
            string prefix = Path.EndsInDirectorySeparator(root)
                ? root
                : root + Path.DirectorySeparatorChar;
            // The ordinal comparison with a trailing separator stops root /a/b from admitting
            // /a/bc.
            if (!full.Equals(root, StringComparison.Ordinal)
                && !full.StartsWith(prefix, StringComparison.Ordinal))
                return false;

            // The relative form is checked again for ".." escapes, as a second guard behind the
            // prefix test.
            string relative = Path.GetRelativePath(root, full);
            if (Path.IsPathRooted(relative)
                || relative == ".."
                || relative.StartsWith(
                    ".." + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal)
                || relative.StartsWith(
                    ".." + Path.AltDirectorySeparatorChar,
                    StringComparison.Ordinal))
                return false;
            // The root itself is rechecked on every call, so replacing it with a link stops all
            // further access.
            if (!OrdinaryEntry(root, directory: true))
                return false;
            // A path equal to the root is valid only when a directory was requested.
            if (relative == ".")
                return directory;

            string[] components = relative.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            string physical = root;
            // Walks the components downward from the root. For root/src/a.cs with directory false,
            // root/src must be an ordinary directory and root/src/a.cs an ordinary file.
            for (int i = 0; i < components.Length; i++)
            {
                physical = Path.Combine(physical, components[i]);
                if (!OrdinaryEntry(physical, directory: i < components.Length - 1 || directory))
                    return false;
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
        // The loop ends once GetDirectoryName returns null at the filesystem root.
        for (string? current = path;
            !String.IsNullOrEmpty(current);
            current = Path.GetDirectoryName(current))
            if (!OrdinaryEntry(current, directory: true))
                return false;
        return true;
    }

    private static bool OrdinaryEntry(string path, bool directory)
    {
        try
        {
            FileSystemInfo entry = directory
                ? new DirectoryInfo(path)
                : new FileInfo(path);
            // Refresh loads the entry's current state now, so the existence and attribute checks
            // reflect the filesystem at this moment.
            entry.Refresh();
            // Rejects any link or reparse point and requires the entry's kind to match the
            // request, so a file asked for as a directory fails.
            return entry.Exists
                && entry.LinkTarget is null
                && (entry.Attributes & FileAttributes.ReparsePoint) == 0
                && ((entry.Attributes & FileAttributes.Directory) != 0) == directory;
        }
        catch (Exception ex) when (Unavailable(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// ArgumentException covers invalid path strings. ArgumentNullException derives from it, so
    /// inside these try blocks it is caught as well.
    /// </summary>
    private static bool Unavailable(Exception ex) =>
        ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException
            or NotSupportedException or ArgumentException;
}
