namespace SydeTor.Skills.FileSkills;

/// <summary>
/// One step of progressive disclosure: a reader that turns a manifest's
/// ALREADY-INDEXED relative path into file content.
///
/// The path the agent asks for is the ONLY path consulted — it must appear in
/// <see cref="SkillManifest.Resources"/>, which was built once at load time.
/// There is no file-system listing here and no user-supplied path gets
/// resolved blind. Even inside a trusted folder this matters: a future
/// registry that accepts third-party packs would otherwise hand the agent a
/// `../../secrets` read.
/// </summary>
public static class SkillResourceReader
{
    /// <summary>
    /// Hard ceiling on returned text, so one large reference file cannot
    /// blow the context window it was meant to help. Truncation is explicit
    /// in the result rather than silent.
    /// </summary>
    public const int MaxReadChars = 40_000;

    public static async Task<SkillResourceReadResult> ReadAsync(
        SkillManifest manifest,
        string relativePath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Null becomes empty. For example, " \docs\spec.md " becomes "docs/spec.md", and leading
        // slashes are stripped so the path can match the relative index form.
        var requested = (relativePath ?? "").Trim().Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(requested))
            return SkillResourceReadResult.Fail(requested, "No resource path was supplied.");

        // This is checked before the allow-list, so a manifest with indexed resources but no
        // usable source directory still fails here.
        var root = manifest.SourceDirectory;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return SkillResourceReadResult.Fail(requested, "This skill has no bundled files on disk.");

        // Allow-list: must be a path that was discovered at load time.
        var known = manifest.Resources.FirstOrDefault(
            r => r.RelativePath.Equals(requested, StringComparison.OrdinalIgnoreCase));
        // The lookup is ordinal and case-insensitive, and the first match wins.
        if (known is null)
        {
            // The failure lists every indexed path, so the agent can retry with a valid name.
            var available = manifest.Resources.Count == 0
                ? "This skill bundles no supporting files."
                : "Available: " + string.Join(", ", manifest.Resources.Select(r => r.RelativePath));
            return SkillResourceReadResult.Fail(
                requested, $"'{requested}' is not part of this skill. {available}");
        }

        // Belt and braces: even for a listed path, confirm containment before
        // touching the file (the manifest is data too).
        var rootFull = Path.GetFullPath(root);
        // The indexed path is combined here, not the caller's string, so what is opened is always
        // the stored entry.
        var full = Path.GetFullPath(Path.Combine(rootFull, known.RelativePath));
        if (!IsInside(full, rootFull))
            return SkillResourceReadResult.Fail(requested, "The resource resolves outside the skill directory.");
        if (!File.Exists(full))
            return SkillResourceReadResult.Fail(requested, "The resource is listed by the skill but missing on disk.");

        try
        {
            // FileOptions has no "no-reparse" flag, so check in first.
            var info = new FileInfo(full);
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return SkillResourceReadResult.Fail(requested, "The resource is a link and was not read.");

            using var reader = new StreamReader(full);
            // The buffer is sized to the cap. ReadBlockAsync returns fewer than MaxReadChars only
            // when the file ends first.
            var buffer = new char[MaxReadChars];
            var read = await reader.ReadBlockAsync(buffer.AsMemory(0, MaxReadChars), ct);
            var text = new string(buffer, 0, read);
            // Any character left after the cap marks truncation. A file of exactly 40000 chars
            // comes back with Truncated false.
            var truncated = reader.Peek() >= 0;

            return new SkillResourceReadResult(true, known.RelativePath, text, truncated, null);
        }
        catch (Exception ex)
        {
            // Cancellation through ct also lands here and returns a failed result instead of
            // throwing.
            return SkillResourceReadResult.Fail(requested, $"The resource could not be read: {ex.Message}");
        }
    }

    private static bool IsInside(string candidate, string rootFullPath)
    {
        // The trailing separator stops a sibling prefix from matching: root "/skills/a" must not
        // accept "/skills/ab/x".
        var root = rootFullPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootFullPath : rootFullPath + Path.DirectorySeparatorChar;
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
