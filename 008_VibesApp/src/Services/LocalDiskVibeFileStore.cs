using SydeTor.Vibes.Abstractions;

namespace Vibes.App.Services;

/// <summary>
/// <see cref="IVibeFileStore"/> over the Vibes support directory. Files live under
/// <c>{root}/attachments/{sanitizedAppId}/{guid}{ext}</c>; the opaque file ref is
/// <c>vibefile:{relative path}|{display name}</c> so a human-readable name survives in the ref.
/// All access is confined to the attachments root to block traversal.
/// </summary>
public sealed class LocalDiskVibeFileStore : IVibeFileStore
{
    private const string Scheme = "vibefile:";
    private readonly string _root;

    public LocalDiskVibeFileStore(VibesDataPaths paths)
    {
        _root = Path.Combine(paths.RootDirectory, "attachments");
    }

    public async Task<VibeFileRef> SaveAsync(string appId, string fileName, byte[] bytes, CancellationToken ct = default)
    {
        // A blank app id maps to the "_" folder so every attachment still gets a per-app
        // subdirectory.
        var safeApp = Sanitize(string.IsNullOrWhiteSpace(appId) ? "_" : appId);
        var display = CleanName(fileName);
        var ext = Path.GetExtension(display);
        // The stored name is a fresh GUID plus the display extension, so uploads never collide and
        // the user's name never becomes a path segment; for example "a|b.png" is stored as
        // {guid}.png.
        var rel = Path.Combine(safeApp, $"{Guid.NewGuid():N}{ext}").Replace('\\', '/');

        if (!TryResolveWithinRoot(rel, out var full))
            throw new InvalidOperationException("Attachment path escapes the attachments root.");

        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllBytesAsync(full, bytes, ct).ConfigureAwait(false);

        // The display name follows the first '|', and CleanName has already replaced any '|' in
        // it, so parsing is unambiguous.
        return new VibeFileRef(Scheme + rel + '|' + display, display);
    }

    public async Task<VibeFileContent?> OpenAsync(string fileRef, CancellationToken ct = default)
    {
        // Malformed refs, refs outside the root and missing files all give null rather than
        // throwing.
        if (!TryParse(fileRef, out var rel, out var display))
            return null;
        if (!TryResolveWithinRoot(rel, out var full))
            return null;
        if (!File.Exists(full))
            return null;

        var bytes = await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false);
        // No content type is recorded.
        return new VibeFileContent(display, bytes, null);
    }

    /// <summary>
    /// Blocks both <c>..</c> traversal and sibling-prefix attacks: a malformed ref such as
    /// <c>../../../vibesx</c> must not resolve to a directory that merely <i>starts with</i> the
    /// attachments root. The normalized root is forced to end with a directory separator before
    /// the prefix check, which makes matching exact on a directory boundary.
    /// </summary>
    private bool TryResolveWithinRoot(string rel, out string full)
    {
        full = string.Empty;
        if (string.IsNullOrEmpty(rel))
            return false;

        // Forward slashes in refs are converted to the platform separator before normalization
        // resolves any "..".
        var candidate = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(_root);
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;

        if (!candidate.StartsWith(rootWithSeparator, PathComparison))
            return false;

        full = candidate;
        return true;
    }

    /// <summary>Case-insensitive on Windows/macOS, ordinal elsewhere.</summary>
    private static StringComparison PathComparison =>
        (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// A ref that cannot be parsed is returned as is, and null becomes an empty string.
    /// </summary>
    public string GetDisplayName(string fileRef)
        => TryParse(fileRef, out _, out var display) ? display : fileRef ?? string.Empty;

    private static bool TryParse(string? fileRef, out string rel, out string display)
    {
        rel = string.Empty;
        display = fileRef ?? string.Empty;
        if (string.IsNullOrWhiteSpace(fileRef) || !fileRef.StartsWith(Scheme, StringComparison.Ordinal))
            return false;

        var body = fileRef[Scheme.Length..];
        var sep = body.IndexOf('|');
        // A ref without '|' still parses, and its display name falls back to the file name in the
        // path.
        if (sep < 0)
        {
            rel = body;
            display = Path.GetFileName(body);
            return rel.Length > 0;
        }
        rel = body[..sep];
        display = body[(sep + 1)..];
        return rel.Length > 0;
    }

    private static string CleanName(string? name)
    {
        var file = Path.GetFileName(name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(file))
            file = "file";
        // '|' is reserved as the ref separator, so it cannot appear in display names.
        return file.Replace('|', '_');
    }

    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = new char[s.Length];
        for (var i = 0; i < s.Length; i++)
            chars[i] = Array.IndexOf(invalid, s[i]) >= 0 || s[i] is '/' or '\\' ? '_' : s[i];
        var cleaned = new string(chars).Trim();
        // Names made only of dots, such as "..", become "_" so the app folder cannot point to a
        // parent.
        return cleaned.Length == 0 || cleaned.All(ch => ch == '.') ? "_" : cleaned;
    }
}
