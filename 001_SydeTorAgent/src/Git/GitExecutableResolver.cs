/*
 * Finds a git executable that actually starts on this machine, and caches successes and, for a
 * while, failures. GitExecutable is a static front over one shared resolver built with the real
 * probe, File.Exists and the UTC clock, and every Resolve call reads the environment variable and
 * the operating system afresh. The resolver builds an ordered, de-duplicated candidate list and
 * runs a `--version` probe on each until one exits with 0. That candidate stays cached until
 * Configure changes the path. A total failure is rethrown as the same exception instance until the
 * retry interval has passed. All state is read and written under one lock, so concurrent callers
 * wait for a single probing run.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace SydeTor.Agent.Git;

/// <summary>Git could not be started on this machine. Different from git failing <em>inside</em> a repository.</summary>
public sealed class GitNotRunnableException : InvalidOperationException
{
    public GitNotRunnableException(string message) : base(message) { }
}

/// <summary>
/// The <c>git</c> the coding service runs: a configured path, then the environment variable, then <c>git</c>
/// on the PATH, then the macOS fallbacks. Each candidate is checked by running <c>git --version</c>.
/// </summary>
public static class GitExecutable
{
    public const string EnvironmentVariable = "SWARMCODE_GIT";

    public static void Configure(string? path) => Shared.Configure(path);

    public static string Resolve() => Shared.Resolve(Environment.GetEnvironmentVariable(EnvironmentVariable), OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst());

    /// <summary>How long a failed resolution is remembered before git is probed again.</summary>
    public static readonly TimeSpan FailureRetryInterval = TimeSpan.FromMinutes(2);

    private static readonly GitExecutableResolver Shared = new(GitExecutableResolver.Probe, File.Exists, () => DateTimeOffset.UtcNow);
}

internal sealed class GitExecutableResolver
{
    private readonly Func<string, string?> probe;
    private readonly Func<string, bool> fileExists;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Every mutable field below, and ProbeCount, is changed only while holding this lock.
    /// </summary>
    private readonly object _gate = new();
    private string? _configured;
    private string? _resolved;
    private GitNotRunnableException? _failure;
    private DateTimeOffset _failedAt;

    public GitExecutableResolver(Func<string, string?> probe, Func<string, bool> fileExists, Func<DateTimeOffset> clock)
    {
        this.probe = probe;
        this.fileExists = fileExists;
        this.clock = clock;
    }

    /// <summary>
    /// Counts probes across all Resolve calls and is never reset, not even by Configure.
    /// </summary>
    public int ProbeCount { get; private set; }

    /// <summary>Sets the configured path; a change clears the cached result and failure.</summary>
    public void Configure(string? path)
    {
        // " /usr/local/bin/git " becomes "/usr/local/bin/git", and blank input becomes null, so
        // clearing a path that was never set changes nothing.
        var cleaned = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        lock (_gate)
        {
            if (string.Equals(_configured, cleaned, StringComparison.Ordinal))
                return;
            _configured = cleaned;
            _resolved = null;
            // _failedAt is left as it is because it is read only while _failure is set.
            _failure = null;
        }
    }

    public string Resolve(string? environment, bool isMacOS)
    {
        lock (_gate)
        {
            // A success is kept for good, so a later change to the environment variable, or a
            // removed git, goes unnoticed until Configure changes the path.
            if (_resolved is not null) return _resolved;
            // For a failure at 10:00:00, a call at 10:01:30 rethrows the cached exception. At
            // 10:02:00 the difference equals the interval rather than being less, so probing runs
            // again.
            if (_failure is not null && clock() - _failedAt < GitExecutable.FailureRetryInterval)
                throw _failure;

            // tried collects the rejected values and failed probes in order, for the final
            // message.
            var tried = new List<string>();
            var candidates = new List<string>();

            void Add(string candidate)
            {
                // With SWARMCODE_GIT=/usr/bin/git on macOS, that path is probed once, ahead of
                // "git", and is not added again later.
                if (!candidates.Contains(candidate, StringComparer.Ordinal))
                    candidates.Add(candidate);
            }

            // The configured setting comes before the environment variable. A value that fails the
            // path check is recorded with its source and never probed.
            foreach (var (configured, source) in new[] {
                (_configured, "Coding:GitExecutable"),
                (environment, GitExecutable.EnvironmentVariable),
            })
            {
                if (string.IsNullOrWhiteSpace(configured))
                    continue;
                var trimmed = configured.Trim();
                if (ConfiguredPathProblem(trimmed) is { } problem)
                    tried.Add($"{trimmed} ({source}): {problem}");
                else
                    Add(trimmed);
            }

            // The bare name is always a candidate and is left for process start to find on the
            // PATH.
            Add("git");
            if (isMacOS)
            {
                Add("/usr/bin/git");
                Add("/opt/homebrew/bin/git");
            }

            foreach (var candidate in candidates)
            {
                ProbeCount++;
                var failure = probe(candidate);
                if (failure is null)
                {
                    _failure = null;
                    // The assignment caches the winner and returns it.
                    return _resolved = candidate;
                }
                tried.Add($"{candidate}: {failure}");
            }

            // The message lists every attempt, for example "x (SWARMCODE_GIT): no file exists at
            // that path; git: timed out".
            _failure = new GitNotRunnableException(
                $"git is not runnable. Tried {string.Join("; ", tried)}. " +
                "Install git or set Coding:GitExecutable (or SWARMCODE_GIT) to the absolute path of a git that runs on this machine.");
            // The retry window starts after all probes have finished, so slow probes do not
            // shorten it.
            _failedAt = clock();
            throw _failure;
        }
    }

    /// <summary>Why a configured path cannot be a working git; null when the path may be probed.</summary>
    internal string? ConfiguredPathProblem(string path)
    {
        // A relative value such as "git" or "bin/git" is rejected here without checking for a
        // file.
        if (!Path.IsPathFullyQualified(path)) return "a configured git must be an absolute path";
        if (!fileExists(path)) return "no file exists at that path";
        return null;
    }

    /// <summary>Runs the candidate's `git --version`. Returns null when it exits with 0, otherwise the reason it
    /// could not run.</summary>
    internal static string? Probe(string candidate)
    {
        try
        {
            var info = new ProcessStartInfo(candidate)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            info.ArgumentList.Add("--version");
            GitInvocation.ScrubEnvironment(info.Environment);
            using var process = SydeTor.Abstractions.Processes.ChildProcessLauncher.Start(info);
            if (process is null)
                return "did not start";
            // Closing stdin lets a child that reads input see its end instead of waiting.
            try { process.StandardInput.Close(); } catch { }
            // Both pipes are drained asynchronously before the wait, so a full output buffer
            // cannot stall the child.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // After 15 seconds the whole process tree is killed, and any error from the kill is
            // ignored.
            if (!process.WaitForExit(TimeSpan.FromSeconds(15)))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return "timed out";
            }
            if (process.ExitCode == 0) return null;
            // Stderr is preferred over stdout. With stderr "fatal: x\nmore" and exit code 128, the
            // result is "exited with code 128 (fatal: x)".
            var output = (errorTask.Result.Length > 0 ? errorTask.Result : outputTask.Result).Trim();
            var first = output.Split(['\r', '\n'], 2)[0];
            return $"exited with code {process.ExitCode}" + (first.Length > 0 ? $" ({first})" : "");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only the listed start-up exception types become a reason. Any other exception leaves
            // Probe and Resolve without caching a failure.
            return ex.Message;
        }
    }
}
