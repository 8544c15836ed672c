/*
 * Canonicalizes paths: lexical normalization to an absolute, NFC-composed path, plus lookup of the
 * casing that a directory entry actually has on disk.
 */
using System.Text;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Canonical physical identity for a candidate target path.
/// </summary>
public static partial class PhysicalPathIdentity
{
    /// <summary>
    /// Hidden and system entries are included, and access errors are raised rather than skipped.
    /// </summary>
    private static readonly EnumerationOptions ComponentLookup = new()
    {
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
        MatchCasing = MatchCasing.CaseInsensitive,
        MatchType = MatchType.Simple,
        RecurseSubdirectories = false,
    };

    /// <summary>
    /// Both entry points share ResolveCore and differ only in the flag they pass.
    /// </summary>
    public static string Resolve(string profilePath)
        => ResolveCore(profilePath, false);

    public static string ResolveExisting(string path)
        => ResolveCore(path, true);

    /// <summary>
    /// Returns an exact ordinal match if one exists, otherwise the first case-insensitive match,
    /// otherwise the requested name unchanged. For README.md on disk, a request for readme.md
    /// returns README.md.
    /// </summary>
    private static string FindActualComponentName(
        string parentPath,
        string requestedName)
    {
        string? caseInsensitiveMatch = null;
        foreach (var entry in Directory.EnumerateFileSystemEntries(
            parentPath,
            requestedName,
            ComponentLookup))
        {
            var actualName = Path.GetFileName(
                Path.TrimEndingDirectorySeparator(entry));
            if (string.Equals(actualName, requestedName, StringComparison.Ordinal))
                return actualName;
            if (string.Equals(actualName, requestedName, StringComparison.OrdinalIgnoreCase))
                caseInsensitiveMatch ??= actualName;
        }
        return caseInsensitiveMatch ?? requestedName;
    }

    private static string NormalizeCanonicalPath(string path)
        // Resolves . and .. segments lexically without following symbolic
        // links, then composes the result to Unicode normalization form C.
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))
            .Normalize(NormalizationForm.FormC);
}
