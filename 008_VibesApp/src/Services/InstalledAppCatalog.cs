/*
 * Builds a sorted catalog of launchable apps from the platform's shortcut folders and starts one
 * by its id. ListAsync walks each root from GetRoots through EnumerateLaunchables. It turns each
 * path into a display name, drops noise entries, and keys results by a hash of the full path.
 * LaunchAsync rebuilds that list to look the id up, so callers hand back only an id, never a path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Vibes.App.Services;

/// <summary>
/// Id is the lowercase SHA-256 hex of the normalized launch path, and Source labels the root the
/// app was found under.
/// </summary>
public sealed record InstalledAppInfo(string Id, string Name, string Source, string LaunchPath);

/// <summary>
/// Local launcher-catalog implementation. It is intentionally read-only and
/// handle based: callers can ask for things to launch, but never pass a path.
/// </summary>
public sealed class InstalledAppCatalog : IInstalledAppCatalog
{
    private static readonly string[] ShortcutExtensions = [".lnk", ".url", ".appref-ms"];

    public Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<InstalledAppInfo>>(() =>
        {
            // Keyed by id, so a path reached from more than one root ends as one entry, and the
            // last root seen sets its Source.
            var byName = new Dictionary<string, InstalledAppInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in GetRoots())
            {
                ct.ThrowIfCancellationRequested();
                foreach (var launchPath in EnumerateLaunchables(root.Path))
                {
                    ct.ThrowIfCancellationRequested();
                    // For example, "Notepad - Shortcut.lnk" gives "Notepad". Names that end up
                    // blank or match IsNoise are skipped.
                    var name = CleanName(launchPath);
                    if (string.IsNullOrWhiteSpace(name) || IsNoise(name))
                        continue;
                    var id = IdFor(launchPath);
                    byName[id] = new InstalledAppInfo(id, name, root.Source, launchPath);
                }
            }

            // Sorted by name, then by source, with culture-aware case-insensitive comparison; an
            // OS with no roots gives an empty list.
            return byName.Values
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(a => a.Source, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }, ct);

    public async Task LaunchAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Missing app id.", nameof(id));

        // Re-enumerates the whole catalog, so the id is checked against what is on disk now; ids
        // compare case-insensitively.
        var app = (await ListAsync(ct))
            .FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        if (app is null)
            throw new InvalidOperationException("That app is no longer available in the launcher catalog.");
        // Both checks are needed because macOS .app bundles are directories, while shortcuts are
        // files.
        if (!System.IO.File.Exists(app.LaunchPath) && !System.IO.Directory.Exists(app.LaunchPath))
            throw new System.IO.FileNotFoundException("The app shortcut no longer exists.", app.LaunchPath);

        // On macOS the path is passed to open as one ArgumentList entry without a shell, so spaces
        // in names need no quoting.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var psi = new System.Diagnostics.ProcessStartInfo { FileName = "open", UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(app.LaunchPath);
            System.Diagnostics.Process.Start(psi)?.Dispose();
            return;
        }

        // Elsewhere the shell opens the shortcut file itself, and the returned process handle is
        // disposed without waiting.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = app.LaunchPath,
            UseShellExecute = true,
        })?.Dispose();
    }

    /// <summary>
    /// Windows yields only the Start Menu and Desktop folders that exist, per user and common.
    /// macOS yields /Applications and ~/Applications, and any other OS yields nothing.
    /// </summary>
    private static IEnumerable<(string Path, string Source)> GetRoots()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var root in new[]
            {
                (Environment.SpecialFolder.Programs, "Start Menu"),
                (Environment.SpecialFolder.CommonPrograms, "Start Menu"),
                (Environment.SpecialFolder.StartMenu, "Start Menu"),
                (Environment.SpecialFolder.CommonStartMenu, "Start Menu"),
                (Environment.SpecialFolder.DesktopDirectory, "Desktop"),
                (Environment.SpecialFolder.CommonDesktopDirectory, "Desktop"),
            })
            {
                var path = Environment.GetFolderPath(root.Item1);
                if (!string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path))
                    yield return (path, root.Item2);
            }
            yield break;
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var path in new[] { "/Applications", System.IO.Path.Combine(home, "Applications") })
            {
                if (System.IO.Directory.Exists(path))
                    yield return (path, "Applications");
            }
        }
    }

    /// <summary>
    /// Depth-first walk driven by a stack rather than recursion. On macOS, a directory ending in
    /// .app is yielded as the app and is not descended into.
    /// </summary>
    private static IEnumerable<string> EnumerateLaunchables(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            IEnumerable<string> children;
            // ToList forces the listing inside the try, so an unreadable directory contributes
            // nothing instead of ending the walk.
            try { children = System.IO.Directory.EnumerateDirectories(dir).ToList(); }
            catch { children = []; }
            foreach (var child in children)
            {
                if ((OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
                    && child.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    yield return child;
                    continue;
                }
                pending.Push(child);
            }

            IEnumerable<string> shortcutFiles;
            try { shortcutFiles = System.IO.Directory.EnumerateFiles(dir).ToList(); }
            catch { shortcutFiles = []; }
            foreach (var file in shortcutFiles)
            {
                if (ShortcutExtensions.Contains(System.IO.Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    yield return file;
            }
        }
    }

    private static string CleanName(string path)
        => System.IO.Path.GetFileNameWithoutExtension(path)
            .Replace(" - Shortcut", "", StringComparison.OrdinalIgnoreCase)
            .Trim();

    /// <summary>
    /// Substring matches, so "Uninstall Foo" or "Foo Documentation" are dropped.
    /// </summary>
    private static bool IsNoise(string name)
        => name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
            || name.Contains("readme", StringComparison.OrdinalIgnoreCase)
            || name.Contains("documentation", StringComparison.OrdinalIgnoreCase);

    private static string IdFor(string path)
    {
        // The full path is trimmed and upper-cased invariantly, so spellings of one file that
        // differ by case or relative segments hash to the same id.
        var normalized = System.IO.Path.GetFullPath(path).Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }
}
