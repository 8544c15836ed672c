/*
 * FindExecutable rejects blank or path-like input. It then tries each candidate file name in each
 * directory, absolute PATH entries first and install directories after, and returns the first file
 * the existence check accepts. The public constructor binds that check and the PATH source to
 * File.Exists and the environment variable.
 */
namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Finds a subscription coding CLI (claude, codex): first on PATH, then in the places their
/// installers put them. Returns null when none exists; nothing is run to find it.
/// </summary>
public sealed class SubscriptionCliCodingTaskCliLocator : ICodingTaskCliLocator
{
    private readonly Func<string?> _path;
    private readonly Func<string, bool> _exists;

    public SubscriptionCliCodingTaskCliLocator()
        : this(() => Environment.GetEnvironmentVariable("PATH"), File.Exists)
    {
    }

    internal SubscriptionCliCodingTaskCliLocator(Func<string?> path, Func<string, bool> exists)
    {
        _path = path;
        _exists = exists;
    }

    public string? FindExecutable(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Trimmed first, so " claude " is looked up as claude.
        command = command.Trim();
        // Only a bare command name is looked up; a path is never accepted from the caller.
        if (command.IndexOfAny(['/', '\\']) >= 0 || command.Contains(Path.VolumeSeparatorChar)) return null;

        // Relative PATH entries such as "." are dropped, so the result never depends on the
        // current directory.
        var directories = (_path() ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(Path.IsPathFullyQualified)
            .Concat(KnownInstallDirectories());
        // Directory order wins over extension order: the first directory with any match is used.
        foreach (var directory in directories)
            foreach (var name in CandidateNames(command))
            {
                var candidate = Path.Combine(directory, name);
                if (_exists(candidate)) return candidate;
            }
        return null;
    }

    private static IEnumerable<string> CandidateNames(string command)
    {
        // On Windows the bare name is never tried: "claude" becomes claude.exe, claude.cmd, then
        // claude.bat.
        if (!OperatingSystem.IsWindows())
        {
            yield return command;
            yield break;
        }
        foreach (var extension in new[] { ".exe", ".cmd", ".bat" })
            yield return command + extension;
    }

    private static IEnumerable<string> KnownInstallDirectories()
    {
        // An empty profile path skips the home-based directories instead of combining them with an
        // empty root.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
        {
            yield return Path.Combine(home, ".local", "bin");
            yield return Path.Combine(home, ".claude", "local");
            yield return Path.Combine(home, ".npm-global", "bin");
        }
        if (OperatingSystem.IsWindows())
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData)) yield return Path.Combine(appData, "npm");
        }
        else
        {
            yield return "/opt/homebrew/bin";
            yield return "/usr/local/bin";
        }
    }
}
