/*
 * Looks for a named helper executable inside the macOS app bundle nearest to each anchor path and
 * returns the first candidate that exists. Each anchor yields at most one probe, and every probed
 * path is reported through the optional collection.
 */
namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Resolves helpers shipped inside a macOS app bundle. Anchors are hint paths,
/// especially PATH entries, tried in order. For each anchor the nearest
/// enclosing <c>*.app/Contents</c> directory is probed for
/// <c>Helpers/&lt;name&gt;.bundle/Contents/MacOS/&lt;name&gt;</c>. Existing
/// files that are missing execute permission are selected so the caller's
/// normal process start reports the error; otherwise the next anchor is tried.
/// </summary>
public static class MacAppBundleHelper
{
    /// <summary>Resolves <paramref name="helperName"/>; null means no helper was found.</summary>
    public static string? Resolve(
        string helperName,
        IEnumerable<string> anchors,
        ICollection<string>? probedPaths = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(helperName);
        // Rejecting separators and dot names keeps the helper name from reaching outside the
        // Helpers folder.
        if (helperName is "." or ".." || helperName.IndexOfAny(['/', '\\']) >= 0)
            throw new ArgumentException(
                "A helper name must be a single filename.",
                nameof(helperName));

        foreach (var anchor in anchors.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct())
        {
            // Walks upward from the absolute anchor. For /Applications/Foo.app/Contents/MacOS and
            // helper bar, MacOS is skipped. Contents, whose parent is Foo.app, then yields
            // Foo.app/Contents/Helpers/bar.bundle/Contents/MacOS/bar.
            for (var directory = new DirectoryInfo(Path.GetFullPath(anchor));
                 directory is not null;
                 directory = directory.Parent)
            {
                if (!string.Equals(directory.Name, "Contents", StringComparison.Ordinal)
                    || directory.Parent?.Name.EndsWith(
                        ".app", StringComparison.OrdinalIgnoreCase) != true)
                    continue;

                var bundle = Path.Combine(directory.FullName, "Helpers", helperName + ".bundle");
                var candidate = Path.Combine(bundle, "Contents", "MacOS", helperName);
                probedPaths?.Add(candidate);
                // An existing match ends resolution even when it is not
                // executable: the caller observes the operating-system error.
                if (File.Exists(candidate)) return candidate;
                // Only the nearest enclosing bundle is probed for an anchor. A miss moves on to
                // the next anchor, not to outer bundles.
                break;
            }
        }

        return null;
    }
}
