// Bounded, allowlisted reader for a skill's own bundled files (progressive
// resources). The generic file provider is deliberately
// *unscoped* — built-in FileToolProvider reads any project path, and a
// project-root default would reject every skill living in ~/.sydetor/skills
// — so scoping cannot be achieved by pointing those tools at the skill.
// Instead the reader is allowlisted by construction: a single-file lookup
// against the manifest's own declared resources, no globbing, no directory
// walk. If it can be read here but not via read_file, that is the intended
// skill boundary, not an oversight.
namespace SydeTor.Skills.FileSkills;

/// <summary>
/// Outcome of reading one bundled resource. A failed read is a result, not an
/// exception: a model mis-pathing into a skill is so ordinary it must not cost
/// the turn — it gets the safe (Success=false) envelope and can recover.
/// Content is capped at MaxReadChars, so "activated resources are not
/// compacted" cannot regress into an unbounded transcript entry.
/// </summary>
/// <param name="Success">The resource was declared, contained, and read.</param>
/// <param name="RelativePath">The requested path as resolved, or the input when nothing resolved.</param>
/// <param name="Content">UTF-8 text, capped at MaxReadChars.</param>
/// <param name="Truncated">More content existed beyond the cap.</param>
/// <param name="ErrorMessage">A possible cause when Success is false.</param>
public sealed record SkillResourceReadResult(
    bool Success,
    string RelativePath,
    string Content,
    bool Truncated,
    string? ErrorMessage)
{
    public static SkillResourceReadResult Fail(string relativePath, string error) =>
        new(Success: false, relativePath, Content: "", Truncated: false, ErrorMessage: error);
}

/// <summary>
/// Reads one declared resource of a skill, bounded and fail-safe.
/// </summary>
public static class SkillResourceReader
{
    /// <summary>Roughly 12k tokens — enough for a real reference or script, bounded.</summary>
    public const int MaxReadChars = 40_000;

    /// <summary>
    /// Reads exactly the declared resource named by <paramref name="relativePath"/>
    /// (the relative path as the manifest lists it, '/' separators) from the
    /// skill's own directory. The reader never leaves the skill root (accepted
    /// resource set) and never follows a link that points
    /// outside it; any result that is not a regular file is a declined read.
    /// </summary>
    public static async Task<SkillResourceReadResult> ReadAsync(
        SkillManifest manifest,
        string relativePath,
        CancellationToken ct = default)
    {
        // A null manifest throws. Every other bad input returns a failed result instead.
        ArgumentNullException.ThrowIfNull(manifest);
        // Null becomes empty, backslashes become '/', and leading slashes are dropped, so "
        // \docs\a.md" matches a declared "docs/a.md".
        var requested = (relativePath ?? "").Trim().Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(requested))
            return SkillResourceReadResult.Fail(requested, "No resource path was supplied.");

        var root = manifest.SourceDirectory;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return SkillResourceReadResult.Fail(requested, "This skill has no bundled files on disk.");

        // Allowlist: the request must name a declared resource. This is the
        // whole point — no free-form path ever reaches the filesystem.
        var known = manifest.Resources.FirstOrDefault(r =>
            r.RelativePath.Equals(requested, StringComparison.OrdinalIgnoreCase));
        if (known is null)
        {
            // Listing the declared paths lets the model retry with a valid name.
            var available = manifest.Resources.Count == 0
                ? "This skill bundles no supporting files."
                : "Available: " + string.Join(", ", manifest.Resources.Select(r => r.RelativePath));
            return SkillResourceReadResult.Fail(requested,
                "'" + requested + "' is not part of this skill. " + available);
        }

        // Containment: a declared path is checked again after joining —
        // discovery's filter is defense in depth, never the only guard — and a
        // symlinked children must not resolve outside the skill root.
        var rootFullPath = Path.GetFullPath(root);
        // GetFullPath collapses "..", so the IsInside check that follows sees the real target
        // rather than the raw text.
        var candidateFull = Path.GetFullPath(Path.Combine(rootFullPath, known.RelativePath));
        if (!IsInside(candidateFull, rootFullPath))
            return SkillResourceReadResult.Fail(requested, "The resource resolves outside the skill directory.");
        if (!File.Exists(candidateFull))
            return SkillResourceReadResult.Fail(requested, "The resource is listed by the skill but missing on disk.");

        try
        {
            var fileInfo = new FileInfo(candidateFull);
            // File.Exists follows links, so the file itself is checked for being a link only after
            // the existence test.
            if (fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) || fileInfo.LinkTarget is not null)
                return SkillResourceReadResult.Fail(requested, "The resource is a link and was not read.");
            // Only the directories below the root are walked. The root itself is not tested for
            // being a link.
            if (HasLinkedAncestor(candidateFull, rootFullPath))
                return SkillResourceReadResult.Fail(requested, "The resource is reached through a link and was not read.");

            using var reader = new StreamReader(candidateFull);
            var buffer = new char[MaxReadChars];
            // At most MaxReadChars are read. A 50,000-char file yields 40,000 chars.
            var read = await reader.ReadBlockAsync(buffer.AsMemory(0, MaxReadChars), ct);
            var content = new string(buffer, 0, read);
            // Peek returns -1 only at end of stream, so any character left past the cap sets
            // Truncated.
            var truncated = reader.Peek() >= 0;
            // The manifest's spelling of the path is returned, not the caller's casing.
            return new SkillResourceReadResult(
                Success: true, known.RelativePath, content, truncated, ErrorMessage: null);
        }
        catch (Exception ex)
        {
            // Cancellation through ct is also caught here and returned as a failed result.
            return SkillResourceReadResult.Fail(requested, "The resource could not be read: " + ex.Message);
        }
    }

    /// <summary>True when any directory between the file and the skill root is
    /// itself a link (a link
    /// deeper in the chain). Discovery already refused this layout; the
    /// activation read closes the same gap for a directory linked between scan
    /// and read.</summary>
    private static bool HasLinkedAncestor(string filePath, string rootFullPath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // The loop ends at the root, or at the filesystem top when the root is never met.
        while (!string.IsNullOrEmpty(dir) &&
               !string.Equals(Path.TrimEndingDirectorySeparator(dir),
                    Path.TrimEndingDirectorySeparator(rootFullPath), StringComparison.OrdinalIgnoreCase))
        {
            var info = new DirectoryInfo(dir);
            if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return true;
            dir = Path.GetDirectoryName(dir);
        }
        return false;
    }

    private static bool IsInside(string candidate, string rootFullPath)
    {
        // The trailing separator keeps a root of "/s/foo" from accepting "/s/foobar/x".
        var prefix = rootFullPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootFullPath
            : rootFullPath + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
