namespace SydeTor.Abstractions.Processes;

public static partial class PhysicalPathIdentity
{
    /// <summary>
    /// Normalizes the path, then walks it from the root replacing each existing component with the
    /// casing it has on disk. The first missing component ends the walk: with
    /// <paramref name="requireExisting"/> that throws, otherwise the rest is kept as given.
    /// </summary>
    private static string ResolveCore(string path, bool requireExisting)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalized = NormalizeCanonicalPath(path);
        var root = Path.GetPathRoot(normalized) ?? "";
        var components = normalized[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var i = 0; i < components.Length; i++)
        {
            var candidate = Path.Combine(current, components[i]);
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                if (requireExisting)
                    throw new FileNotFoundException("The path does not exist.", normalized);
                return Path.Combine([current, .. components[i..]]);
            }

            current = Path.Combine(current, FindActualComponentName(current, components[i]));
        }

        return current;
    }
}
