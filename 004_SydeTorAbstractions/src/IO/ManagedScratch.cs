/*
 * Creates scratch directories that each hold an owner marker, and later reclaims directories whose
 * owners are gone or that have aged out. The marker stores a process id with that process's start
 * time, so a later process that reuses the id does not count as the owner. Sweep, PruneFiles and
 * PruneDirectories each snapshot their candidates, skip reparse points, and feed the rest to
 * MeasureTree and TryDeleteTree, which never recurses through links. PortableCsv quotes cells so
 * spreadsheets do not treat them as formulas, and DirectoryRemovalPlan derives its source, work
 * and payload paths from its roots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace SydeTor.Abstractions.IO;

/// <summary>
/// Creates owned scratch directories and reclaims those whose owners are gone or that have aged out.
/// </summary>
public static class ManagedScratch
{
    /// <summary>
    /// Create writes this file at the top of each owned directory, and IsReclaimable and
    /// InspectOwner read it back from the same place.
    /// </summary>
    public const string MarkerFileName = ".scratch-owner.json";

    /// <summary>
    /// TryDeleteTree retries every 50 ms until this much time has passed, which allows about 40
    /// attempts.
    /// </summary>
    private static readonly TimeSpan DeleteRetryWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The process id and start ticks together identify one process instance. A null RetainUntilUtc
    /// keeps the directory while the owner may be alive; a set value keeps it until that time and
    /// then allows reclaiming whatever the owner's state. Create never sets it.
    /// </summary>
    internal sealed record Marker(int ProcessId, long StartedUtcTicks, DateTime CreatedUtc, DateTime? RetainUntilUtc = null);

    /// <summary>Creates a unique owned directory under a configured scratch root.</summary>
    public static ScratchLease Create(string root, string prefix)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("A scratch root is required.", nameof(root));
        }

        // The root is created first because IsLink returns false for a path that does not exist.
        // Only the root itself is checked for being a link, not its parents.
        Directory.CreateDirectory(root);
        RejectLink(root);
        // For example, prefix "my tool" gives "my-tool-" followed by 32 hex digits, since the "N"
        // format drops the GUID's hyphens.
        var path = Path.Combine(root, $"{Sanitize(prefix)}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        using var process = Process.GetCurrentProcess();
        // The UTC start ticks are compared later by OwnerMayBeAlive to tell this process apart
        // from a later one with the same id.
        var marker = new Marker(process.Id, process.StartTime.ToUniversalTime().Ticks, DateTime.UtcNow);
        WriteMarker(Path.Combine(path, MarkerFileName), marker);
        return new ScratchLease(path, marker);
    }

    /// <summary>
    /// Removes only reclaimable scratch directories. Live owners and unmarked recent trees are retained.
    /// Link entries are isolated so a reparse point cannot redirect recursive deletion outside the root.
    /// </summary>
    public static ScratchSweepResult Sweep(string root, ScratchRetentionPolicy policy = null, DateTime? nowUtc = null)
    {
        policy ??= ScratchRetentionPolicy.Default;
        // Passing nowUtc fixes the reference time for every age comparison in this sweep.
        var now = nowUtc ?? DateTime.UtcNow;
        // A root that is a link yields an empty result and is never enumerated.
        if (!Directory.Exists(root) || IsLink(root))
        {
            return ScratchSweepResult.Empty;
        }

        int removed = 0, protectedCount = 0;
        long reclaimed = 0;
        // The directory list is snapshotted first, so deletions during the loop do not disturb the
        // enumeration.
        foreach (var directory in SafeEnumerateDirectories(root))
        {
            try
            {
                // A linked child is counted as protected; neither the link nor its target is
                // touched.
                if (IsLink(directory))
                {
                    protectedCount++;
                    continue;
                }

                if (!IsReclaimable(directory, policy, now))
                {
                    protectedCount++;
                    continue;
                }

                // The size is measured before deletion, because nothing is left to measure
                // afterwards. Reparse points are excluded from the size.
                var bytes = MeasureTree(directory);
                if (TryDeleteTree(directory))
                {
                    removed++;
                    reclaimed += bytes;
                }
                else
                {
                    // A delete that still fails after the retry window counts as protected, and
                    // its bytes are not added.
                    protectedCount++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An I/O or access failure affects only this directory; the sweep goes on with the
                // next one.
                protectedCount++;
            }
        }

        return new ScratchSweepResult(removed, reclaimed, protectedCount);
    }

    /// <summary>Deletes recoverable direct files after age and newest-count retention are applied.</summary>
    public static ScratchSweepResult PruneFiles(
        string directory,
        string searchPattern,
        int keepNewest,
        TimeSpan maxAge,
        Func<string, bool> isProtected = null,
        DateTime? nowUtc = null)
    {
        // A keepNewest of zero is allowed and turns off count-based retention.
        if (keepNewest < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keepNewest));
        }
        if (!Directory.Exists(directory) || IsLink(directory))
        {
            return ScratchSweepResult.Empty;
        }

        // For example, with now at 12:00 and maxAge of one hour, the cutoff is 11:00, and any file
        // written at or after 11:00 is kept.
        var cutoff = (nowUtc ?? DateTime.UtcNow) - maxAge;
        // Reparse-point files are dropped here, so they are neither deleted nor counted.
        // Newest-first order lets Skip(keepNewest) pass over the most recently written files.
        var candidates = new DirectoryInfo(directory)
            .EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
            .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();

        int removed = 0, protectedCount = 0;
        long reclaimed = 0;
        // With five files and keepNewest 2, the two newest are skipped without being counted, and
        // only the other three are checked.
        foreach (var file in candidates.Skip(keepNewest))
        {
            // A null isProtected callback protects nothing.
            if (file.LastWriteTimeUtc >= cutoff || (isProtected?.Invoke(file.FullName) ?? false))
            {
                protectedCount++;
                continue;
            }

            try
            {
                // The length is read before deletion, while the file still exists.
                var length = file.Length;
                // Only this file is made writable.
                file.Attributes &= ~FileAttributes.ReadOnly;
                file.Delete();
                removed++;
                reclaimed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                protectedCount++;
            }
        }

        return new ScratchSweepResult(removed, reclaimed, protectedCount);
    }

    /// <summary>Deletes idle child directories beyond the newest ones under a root that is not a link.</summary>
    public static ScratchSweepResult PruneDirectories(
        string root,
        string searchPattern,
        int keepNewest,
        TimeSpan maxAge,
        Func<string, bool> isProtected = null,
        DateTime? nowUtc = null)
    {
        if (keepNewest < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keepNewest));
        }
        if (!Directory.Exists(root) || IsLink(root))
        {
            return ScratchSweepResult.Empty;
        }

        var cutoff = (nowUtc ?? DateTime.UtcNow) - maxAge;
        // Directories are ordered by LastActivityUtc, which looks at the directory and its direct
        // entries but not at deeper levels.
        var candidates = new DirectoryInfo(root)
            .EnumerateDirectories(searchPattern, SearchOption.TopDirectoryOnly)
            .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(d => LastActivityUtc(d.FullName))
            .ToList();

        int removed = 0, protectedCount = 0;
        long reclaimed = 0;
        foreach (var directory in candidates.Skip(keepNewest))
        {
            // Activity is read again here, so writes made since the sort still protect the
            // directory.
            if (LastActivityUtc(directory.FullName) >= cutoff || (isProtected?.Invoke(directory.FullName) ?? false))
            {
                protectedCount++;
                continue;
            }

            var bytes = MeasureTree(directory.FullName);
            if (TryDeleteTree(directory.FullName))
            {
                removed++;
                reclaimed += bytes;
            }
            else
            {
                protectedCount++;
            }
        }

        return new ScratchSweepResult(removed, reclaimed, protectedCount);
    }

    /// <summary>
    /// A directory with no readable marker is reclaimed by age. A marked directory is kept until
    /// its retention time if one is set; otherwise it is kept while its owner may be alive.
    /// </summary>
    private static bool IsReclaimable(string directory, ScratchRetentionPolicy policy, DateTime now)
    {
        var markerPath = Path.Combine(directory, MarkerFileName);
        Marker owner = null;
        try
        {
            // A marker that is itself a link is ignored, so the directory is judged like an
            // unmarked one.
            if (File.Exists(markerPath) && !IsLink(markerPath))
            {
                owner = JsonSerializer.Deserialize<Marker>(File.ReadAllText(markerPath));
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable claim falls back to the orphan age rule.
        }

        if (owner == null)
        {
            // For example, with an OrphanMaxAge of 24 hours, a directory last active 30 hours ago
            // is reclaimable, and one active 20 hours ago is kept.
            return now - LastActivityUtc(directory) >= policy.OrphanMaxAge;
        }

        if (owner.RetainUntilUtc is { } retainUntil && retainUntil > now)
        {
            return false;
        }

        // A non-expiring ownership marker is kept for as long as its owner may be alive.
        return owner.RetainUntilUtc is not null || !OwnerMayBeAlive(owner);
    }

    /// <summary>
    /// An id of zero or less cannot be checked and is treated as alive. ArgumentException and
    /// InvalidOperationException show that no matching process is running, so they mean dead.
    /// </summary>
    private static bool OwnerMayBeAlive(Marker owner)
    {
        if (owner.ProcessId <= 0)
        {
            return true;
        }
        try
        {
            using var process = Process.GetProcessById(owner.ProcessId);
            // A live process whose start time differs from the recorded one reuses the id, so the
            // original owner counts as dead.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == owner.StartedUtcTicks;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Breakaway/elevated servers can be alive even when this host cannot inspect them.
            // Never delete their shared scratch as if an unprivileged query proves death.
            return true;
        }
    }

    /// <summary>
    /// Returns the latest of the directory's own write time and the write times of its direct
    /// entries. If enumeration fails, the latest time seen so far is returned.
    /// </summary>
    private static DateTime LastActivityUtc(string directory)
    {
        var latest = Directory.GetLastWriteTimeUtc(directory);
        try
        {
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly))
            {
                if (entry.LastWriteTimeUtc > latest)
                {
                    latest = entry.LastWriteTimeUtc;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return latest;
    }

    /// <summary>
    /// The marker is written to a .tmp file and then moved over the target, so the marker path only
    /// ever receives a fully written file.
    /// </summary>
    internal static void WriteMarker(string path, Marker marker)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(marker));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Reads the marker without deleting anything. A missing, unreadable or null marker reports
    /// NoMarker, and the current clock is used for the retention check.
    /// </summary>
    public static ScratchOwnerState InspectOwner(string directory)
    {
        var markerPath = Path.Combine(directory, MarkerFileName);
        if (!File.Exists(markerPath))
        {
            return ScratchOwnerState.NoMarker;
        }
        Marker owner;
        try
        {
            owner = JsonSerializer.Deserialize<Marker>(File.ReadAllText(markerPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return ScratchOwnerState.NoMarker;
        }
        if (owner == null)
        {
            return ScratchOwnerState.NoMarker;
        }
        // Retention is checked before ownership, so even this process's own directory reports
        // Retained while its retention time is still ahead.
        if (owner.RetainUntilUtc is { } retainUntil && retainUntil > DateTime.UtcNow)
        {
            return ScratchOwnerState.Retained;
        }
        using var current = Process.GetCurrentProcess();
        if (owner.ProcessId == current.Id && owner.StartedUtcTicks == current.StartTime.ToUniversalTime().Ticks)
        {
            return ScratchOwnerState.ThisProcess;
        }
        return OwnerMayBeAlive(owner) ? ScratchOwnerState.OtherProcessAlive : ScratchOwnerState.OwnerGone;
    }

    /// <summary>
    /// Returns true when the tree is gone, including when it never existed. Returns false once the
    /// retry window ends while failures continue.
    /// </summary>
    public static bool TryDeleteTree(string directory)
    {
        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    DeleteTree(directory);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (Stopwatch.GetElapsedTime(started) >= DeleteRetryWindow)
                {
                    return false;
                }
                // Another process may still be using entries in the tree.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Deletes depth first: files first, then subdirectories through recursion, and the directory
    /// itself last. A directory that is a reparse point is removed as a link.
    /// </summary>
    private static void DeleteTree(string directory)
    {
        var dir = new DirectoryInfo(directory);
        if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            // Remove the link itself. Never recurse through or into its target.
            Directory.Delete(directory);
            return;
        }

        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo child)
            {
                // The recursive call checks for a reparse point itself, so linked subdirectories
                // are unlinked rather than emptied.
                DeleteTree(child.FullName);
                continue;
            }
            // The ReadOnly flag is cleared only on regular files so File.Delete can remove them.
            // Link files are deleted as entries without changing their attributes.
            if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                entry.Attributes &= ~FileAttributes.ReadOnly;
            }
            File.Delete(entry.FullName);
        }
        Directory.Delete(directory);
    }

    /// <summary>
    /// Sums file lengths recursively, skipping reparse points. If an error occurs, the partial sum
    /// counted so far is returned.
    /// </summary>
    private static long MeasureTree(string directory)
    {
        long size = 0;
        try
        {
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                size += entry is DirectoryInfo child ? MeasureTree(child.FullName) : ((FileInfo)entry).Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return size;
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root)
    {
        try
        {
            // ToList forces the enumeration inside the try block, so enumeration errors are caught
            // here and give an empty list.
            return Directory.EnumerateDirectories(root).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns false for a path that does not exist. The ReparsePoint attribute covers both
    /// symbolic links and junctions.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.Exists(path) || Directory.Exists(path)) &&
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void RejectLink(string path)
    {
        if (IsLink(path))
        {
            throw new IOException("Managed scratch cannot live under a symbolic link or junction.");
        }
    }

    private static string Sanitize(string prefix)
    {
        // For example, "a.b c" becomes "a-b-c", and a null or whitespace-only prefix becomes
        // "scratch".
        var safe = new string((string.IsNullOrWhiteSpace(prefix) ? "scratch" : prefix)
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-')
            .ToArray());
        return safe;
    }
}

/// <summary>
/// Encodes cells for CSV artifacts that may later be opened in a spreadsheet application.
/// A leading formula trigger is neutralized and every cell is quoted with RFC 4180 escaping.
/// </summary>
public static class PortableCsv
{
    public static string Cell(string value)
    {
        value ??= "";
        // Leading whitespace is trimmed only to find the trigger. For example, " =SUM(A1)" becomes
        // "' =SUM(A1)" before quoting, with its space kept.
        if (value.TrimStart() is [var trigger, ..] &&
            trigger is '=' or '+' or '-' or '@')
        {
            value = "'" + value;
        }
        // Embedded quotes are doubled, so a"b is written as "a""b". A null value becomes an empty
        // quoted cell.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Each value passes through Cell, and every row ends with CRLF.
    /// </summary>
    public static string Row(params string[] values) => string.Join(',', values.Select(Cell)) + "\r\n";
}

/// <summary>
/// Describes a contained directory removal: the source directory and its work and payload paths in the quarantine.
/// </summary>
public sealed record DirectoryRemovalPlan(
    Guid WorkId,
    Guid OwnerId,
    string SourceRoot,
    string SourceName,
    string QuarantineRoot)
{
    /// <summary>
    /// Each path is recomputed through ContainedDirectoryPath.Child on every access, so it always
    /// matches the current record values.
    /// </summary>
    public string SourcePath => ContainedDirectoryPath.Child(SourceRoot, SourceName);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens as the work directory's name.
    /// </summary>
    public string WorkPath => ContainedDirectoryPath.Child(QuarantineRoot, WorkId.ToString("N"));

    /// <summary>
    /// The payload directory sits inside the work directory, so both live under QuarantineRoot.
    /// </summary>
    public string PayloadPath => ContainedDirectoryPath.Child(WorkPath, "payload");
}
