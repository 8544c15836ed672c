namespace SydeTor.Abstractions.IO;

/// <summary>Builds child paths that cannot leave their parent directory.</summary>
public static class ContainedDirectoryPath
{
    /// <summary>
    /// Joins one plain name under <paramref name="root"/>. Empty names, "." and "..", rooted
    /// names and names holding a directory separator are rejected, so the result is always a
    /// direct child of the full root path.
    /// </summary>
    public static string Child(string root, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || Path.IsPathRooted(name)
            || name.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
            throw new ArgumentException("The directory name must be a single path segment.", nameof(name));
        var parent = Path.GetFullPath(root);
        var child = Path.GetFullPath(Path.Combine(parent, name));
        if (!string.Equals(Path.GetDirectoryName(child), Path.TrimEndingDirectorySeparator(parent),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new ArgumentException("The directory name escapes its root.", nameof(name));
        return child;
    }
}
