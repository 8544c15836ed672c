/*
 * Runs a coding task in one of two ways: it hands a verified-mission request to an executor
 * resolved from a new scope, or it drives a coding CLI inside a fresh git worktree on a new branch
 * and reports what changed. On the freeform path, RunAsync validates the request and repository
 * and then waits on a semaphore sized from MaxConcurrent. It then creates the worktree from HEAD,
 * runs the CLI through the agent runner or the process runner, commits any changes, and builds a
 * result with a summary, diff stat and transcript tail. Every git call goes through GitAsync.
 * GitAsync resolves the git executable and, for commands that can run repository drivers, queries
 * the driver configuration first. Worktrees with no changes, and worktrees abandoned by
 * cancellation, are removed together with their branch.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.CodingTasks;

namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Coding CLIs the harness knows how to drive. <see cref="ClaudeCli"/> is Claude Code
/// (<c>claude -p</c>); <see cref="CodexCli"/> is the Codex CLI (<c>codex exec</c>).
/// </summary>
/// <remarks>
/// Prompts are delivered over stdin because Windows silently truncates
/// positional command-line arguments (with a misleading exit code 0) past
/// a few KB and the pane-review prompt routinely exceeds that.
/// </remarks>
public sealed class CodingTaskService(
    IOptions<CodingTaskOptions> options,
    ICodingTaskProcessRunner runner,
    ICodingTaskCliLocator cliLocator,
    ILogger<CodingTaskService> logger,
    IServiceScopeFactory? scopes = null,
    ICodingTaskAgentRunner? agentRunner = null) : ICodingTaskService
{
    public const string ClaudeCli = "claude";
    public const string CodexCli = "codex";
    /// <summary>
    /// Each git process gets this limit, including the driver-configuration query; it is separate
    /// from the CLI's TimeoutMinutes.
    /// </summary>
    private static readonly TimeSpan GitTimeout = TimeSpan.FromMinutes(5);

    private readonly IOptions<CodingTaskOptions> _options = options;
    /// <summary>
    /// Caps how many freeform tasks run at once, and a MaxConcurrent of zero or below still allows
    /// one. The count is read once at construction, so later option changes do not resize the gate.
    /// Verified missions and requests that fail validation return before reaching it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(Math.Max(1, options.Value.MaxConcurrent));

    public async Task<CodingTaskResult> RunAsync(CodingTaskRequest request, CancellationToken ct = default)
    {
        // Verified missions skip the gate and the worktree flow. A new async scope per call
        // resolves the executor, and the scope is disposed when the call returns.
        if (request.Mode == CodingTaskMode.VerifiedMission)
        {
            if (scopes is null)
                return new CodingTaskResult { Outcome = CodingTaskOutcome.ExecutionUnavailable, Error = "Verified mission execution is not registered." };
            await using var scope = scopes.CreateAsyncScope();
            var executor = scope.ServiceProvider.GetService<IVerifiedCodingTaskExecutor>();
            return executor is null
                ? new CodingTaskResult { Outcome = CodingTaskOutcome.ExecutionUnavailable, Error = "Verified mission execution is not registered." }
                : await executor.RunAsync(request, ct).ConfigureAwait(false);
        }
        if (request.Mode != CodingTaskMode.FreeformCli)
            return new CodingTaskResult { Outcome = CodingTaskOutcome.ExecutionUnavailable, Error = "Unknown coding task mode." };

        var options = _options.Value;
        var stopwatch = Stopwatch.StartNew();

        // Captures the stopwatch, so Duration measures the time up to the failure point;
        // WorktreePath stays unset on these results.
        CodingTaskResult Fail(string error, string cliUsed = "", string branch = "", string tail = "") => new()
        {
            Success = false,
            Error = error,
            CliUsed = cliUsed,
            BranchName = branch,
            TranscriptTail = tail,
            Duration = stopwatch.Elapsed,
        };

        if (string.IsNullOrWhiteSpace(request.Title))
            return Fail("title is required.");
        if (string.IsNullOrWhiteSpace(request.Prompt))
            return Fail("prompt is required (the bug description/stack trace plus fix instructions).");

        // The request's value wins over configuration, a whitespace-only value counts as missing,
        // and the chosen value comes back trimmed.
        var repoPath = FirstNonEmpty(request.RepoPath, options.DefaultRepoPath);
        if (repoPath is null)
            return Fail("No repository path configured. Pass repoPath on the request or set the "
                + "CodingTasks:DefaultRepoPath configuration value — the engine never guesses a repo.");
        repoPath = Path.GetFullPath(repoPath);
        if (!Directory.Exists(repoPath))
            return Fail($"Repository path does not exist: {repoPath}");

        // When neither the request nor the options name a CLI, codex is used; a non-blank value
        // that NormalizeCli does not recognize gives null.
        var cli = NormalizeCli(FirstNonEmpty(request.PreferredCli, options.PreferredCli) ?? CodexCli);
        if (cli is null)
            return Fail($"Unknown coding CLI '{request.PreferredCli ?? options.PreferredCli}'. "
                + $"Supported: '{ClaudeCli}' (Claude Code) or '{CodexCli}'.");

        // The gate is acquired before the try, so a cancelled wait throws without reaching the
        // Release in finally.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // 1. Validate the repo path is inside a git repository.
            var probe = await GitAsync(repoPath, ["rev-parse", "--is-inside-work-tree"], ct).ConfigureAwait(false);
            // rev-parse prints "true" only inside a work tree. Any other output, or a non-zero
            // exit, rejects the path.
            if (probe.ExitCode != 0 || !probe.StandardOutput.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                return Fail($"'{repoPath}' is not a git repository (git rev-parse --is-inside-work-tree "
                    + $"failed: {FirstLine(probe.StandardError)}). Coding tasks only run against git repos.", cliUsed: cli);

            // 2. Is the chosen CLI installed? (Pre-checking is lighter than
            //    pattern-matching "command not found" out of child output.)
            var executable = cliLocator.FindExecutable(cli);
            if (executable is null)
                return Fail($"The '{cli}' CLI is not installed on this machine (no executable found on "
                    + $"PATH or in known install locations). Install it — or pass preferredCli for the "
                    + $"other CLI — and retry.", cliUsed: cli);

            // 3. Fresh isolated worktree on a new branch, based on the HEAD this
            //    task started from.
            var timestampUtc = DateTime.UtcNow;
            // For example, the title "Fix: NullRef in Parser!" becomes the slug
            // "fix-nullref-in-parser". The timestamp resolves to whole seconds, and a branch name
            // that already exists makes the worktree add below fail and return its error.
            var branch = GenerateBranchName(options.BranchPrefix, request.Title, timestampUtc);
            // Slashes in the branch become hyphens, so every worktree is a single directory under
            // the shared temp folder.
            var worktreePath = Path.Combine(
                Path.GetTempPath(),
                "lanverel-coding-tasks",
                branch.Replace('/', '-'));
            // Only the shared parent folder is created here; git worktree add creates the leaf
            // directory itself.
            Directory.CreateDirectory(Path.GetDirectoryName(worktreePath)!);

            var add = await GitAsync(repoPath, ["worktree", "add", "-b", branch, worktreePath, "HEAD"], ct).ConfigureAwait(false);
            if (add.ExitCode != 0)
                return Fail($"git worktree add failed: {Tail(Combine(add), 500)}", cli, branch);

            try
            {
                // The starting commit serves as the diff base and for detecting commits the CLI
                // makes itself. If rev-parse fails, this is empty and only uncommitted changes
                // count.
                var baseCommit = (await GitAsync(worktreePath, ["rev-parse", "HEAD"], ct).ConfigureAwait(false)).StandardOutput.Trim();

                // The CLI timeout is at least one minute whatever the configured value.
                var timeout = TimeSpan.FromMinutes(Math.Max(1, options.TimeoutMinutes));
                logger.LogInformation(
                    "Coding task '{Title}' running {Cli} in isolated worktree {Worktree} (branch {Branch})",
                    request.Title, cli, worktreePath, branch);

                // CLIs the agent runner supports go through the shared lane
                // adapters; all others keep the harness's own invocation.
                var agentRunnerUsed = agentRunner?.Supports(cli) == true;
                // A run exception is kept rather than rethrown, and the run is replaced with a
                // synthetic exit -1 result. This way the change check below still runs, and
                // committed partial work is reported.
                Exception? runFailure = null;
                CodingTaskProcessResult run;
                try
                {
                    run = agentRunnerUsed
                        ? await agentRunner!.RunAsync(
                            new CodingTaskAgentRun(cli, request.Prompt, worktreePath, request.Title.Trim(), branch, timeout), ct)
                            .ConfigureAwait(false)
                        : await runner.RunAsync(
                            BuildCliInvocation(cli, executable, request.Prompt, worktreePath, timeout), ct)
                            .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // the host is shutting down; the catch below removes the worktree
                }
                catch (Exception ex)
                {
                    runFailure = ex;
                    run = new CodingTaskProcessResult(-1, string.Empty, ex.Message, false);
                }

                // The transcript is stdout followed by stderr; the tail is at least 200 characters
                // even if configured lower.
                var transcript = Combine(run);
                var transcriptTail = Tail(transcript, Math.Max(200, options.TranscriptTailChars));

                // 4. What changed? Stage everything and ask git for the status.
                await GitAsync(worktreePath, ["add", "-A"], CancellationToken.None).ConfigureAwait(false);
                // From here on, git uses CancellationToken.None so staging, status and commit
                // complete once the CLI has finished. Status runs after add -A, so any non-blank
                // porcelain output means staged work.
                var status = await GitAsync(worktreePath, ["status", "--porcelain"], CancellationToken.None).ConfigureAwait(false);
                var hasUncommitted = !string.IsNullOrWhiteSpace(status.StandardOutput);
                // Commits the CLI made itself also count as changes.
                var headCommit = (await GitAsync(worktreePath, ["rev-parse", "HEAD"], CancellationToken.None).ConfigureAwait(false)).StandardOutput.Trim();
                // Example: the CLI committed its own work and left a clean tree, so hasUncommitted
                // is false. HEAD differs from baseCommit, so hasChanges is true and no extra
                // commit is made. If either hash is empty, only uncommitted work counts.
                var hasChanges = hasUncommitted
                    || (baseCommit.Length > 0 && headCommit.Length > 0 && headCommit != baseCommit);
                var diffStat = string.Empty;
                if (hasChanges)
                {
                    if (hasUncommitted)
                    {
                        // 5. Commit the fix on the branch so the inspection repo isn't
                        //    left dirty. ("-c user.email=…" keeps the commit working on
                        //    machines with no global git identity.)
                        var commit = await GitAsync(worktreePath,
                        [
                            "-c", "user.name=Lanverel Agent",
                            "-c", "user.email=agent@lanverel.local",
                            "commit", "-m", request.Title.Trim(),
                            "-m", "Automated fix attempt by Lanverel agent.",
                        ], CancellationToken.None).ConfigureAwait(false);
                        // This return skips cleanup, so the worktree and branch stay in place, as
                        // the message states.
                        if (commit.ExitCode != 0)
                            return Fail(
                                $"The CLI made changes but git commit failed: {Tail(Combine(commit), 500)}. "
                                + $"The worktree at '{worktreePath}' is kept for inspection.",
                                cli, branch, transcriptTail);
                    }

                    // The range from baseCommit to HEAD covers the CLI's own commits as well as
                    // the commit just made.
                    var stat = await GitAsync(worktreePath, ["diff", "--stat", $"{baseCommit}..HEAD"], CancellationToken.None)
                        .ConfigureAwait(false);
                    diffStat = stat.StandardOutput.Trim();
                }
                else
                {
                    // With nothing to keep, the worktree and branch are removed; the transcript
                    // tail was captured beforehand.
                    await CleanUpWorktreeAsync(repoPath, worktreePath, branch).ConfigureAwait(false);
                }

                string? error;
                // Error precedence: a thrown run comes first, then timeout, then non-zero exit,
                // then no changes. A throw from the process runner with no changes is worded as a
                // launch failure that names the executable path.
                if (runFailure is not null)
                {
                    error = agentRunnerUsed || hasChanges
                        ? $"The '{cli}' run failed: {runFailure.Message}"
                          + (hasChanges ? " Partial changes were committed on the branch for inspection." : string.Empty)
                        : $"Could not launch the '{cli}' CLI at '{executable}': {runFailure.Message}";
                }
                else if (run.TimedOut)
                {
                    // timeout.TotalMinutes is the clamped value from above, and the
                    // partial-changes sentence is added only when something was committed.
                    error = $"The '{cli}' CLI was silent for {timeout.TotalMinutes} minutes and its process "
                            + $"tree was killed." + (hasChanges ? " Partial changes were committed on the branch for inspection." : string.Empty);
                }
                else if (run.ExitCode != 0)
                {
                    // A non-zero exit is an error even when changes were committed, and the kept
                    // branch and worktree are still returned below. The sign-in hint is added only
                    // when the transcript mentions authentication.
                    error = $"The '{cli}' CLI exited with code {run.ExitCode}." + LoginHint(cli, transcript);
                }
                else if (!hasChanges)
                {
                    error = $"The '{cli}' CLI completed but made no changes; the worktree and branch were cleaned up.";
                }
                else
                {
                    error = null;
                }

                // Success requires a run that returned normally with exit code 0 and that left
                // changes.
                var success = error is null;
                var summary = BuildSummary(run, hasChanges, diffStat, branch);

                logger.LogInformation(
                    "Coding task '{Title}' finished: success={Success} changes={HasChanges} branch={Branch}",
                    request.Title, success, hasChanges, branch);

                // WorktreePath is reported only when changes exist, because otherwise the worktree
                // was already removed.
                return new CodingTaskResult
                {
                    Success = success,
                    BranchName = branch,
                    WorktreePath = hasChanges ? worktreePath : null,
                    Summary = summary,
                    DiffStat = diffStat,
                    Error = error,
                    CliUsed = cli,
                    Duration = stopwatch.Elapsed,
                    TranscriptTail = transcriptTail,
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the base rev-parse and the CLI run observe ct inside this block. On
                // cancellation the worktree and branch are removed before rethrowing, and cleanup
                // ignores the cancelled token.
                await CleanUpWorktreeAsync(repoPath, worktreePath, branch).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // Runs on every return or exception once the gate was acquired, pairing with
            // WaitAsync.
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------
    // Helpers

    /// <summary>Branch name: <c>{prefix}/{slug}-{yyyyMMdd-HHmmss}</c>.</summary>
    public static string GenerateBranchName(string branchPrefix, string title, DateTime timestampUtc)
    {
        var slug = Slugify(title);
        // Surrounding whitespace and slashes are stripped, so " team/fixes/ " becomes
        // "team/fixes", and a blank prefix falls back to "agents/fix".
        var prefix = branchPrefix.Trim().Trim('/');
        if (prefix.Length == 0)
            prefix = "agents/fix";
        return $"{prefix}/{slug}-{timestampUtc:yyyyMMdd-HHmmss}";
    }

    /// <summary>
    /// Keeps ASCII lowercase letters and digits and turns each run of other characters into one
    /// hyphen. A hyphen is only appended after some kept text, so leading separators vanish. Trace:
    /// "  Fix: NullRef in Parser!! " gives "fix-nullref-in-parser-", and the trim yields
    /// "fix-nullref-in-parser". Non-ASCII letters act as separators.
    /// </summary>
    private static string Slugify(string title)
    {
        var sb = new StringBuilder(title.Length);
        foreach (var ch in title.Trim().ToLowerInvariant())
        {
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9'))
                sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }

        var slug = sb.ToString().Trim('-');
        // A title with no ASCII letters or digits still yields a usable slug.
        if (slug.Length == 0)
            return "task";
        // The 40-character cut can land mid-word, and trailing hyphens are trimmed again so the
        // timestamp separator is not doubled.
        return slug.Length <= 40 ? slug : slug[..40].TrimEnd('-');
    }

    /// <summary>Maps various human/caller spellings to the canonical CLI id.</summary>
    public static string? NormalizeCli(string preferredCli) => preferredCli.Trim().ToLowerInvariant()
            .Replace("-", string.Empty).Replace(" ", string.Empty) switch
        {
            ClaudeCli or "claudecode" or "claudecli" => ClaudeCli,
            CodexCli or "codexcli" => CodexCli,
            _ => null,
        };

    /// <summary>
    /// The per-CLI command line. The prompt itself travels on stdin (see
    /// <see cref="CodingTaskProcessRequest.StandardInput"/>).
    /// </summary>
    [Obsolete(
        "Hosts that compose the coding harness run the CLI through its native lane runners "
        + "(ICodingTaskAgentRunner). Kept only for hosts without the harness.")]
    public static CodingTaskProcessRequest BuildCliInvocation(
        string cli,
        string executable,
        string prompt,
        string worktreePath,
        TimeSpan timeout)
    {
        // The claude arguments name no directory; worktreePath reaches it only through the request
        // built below. Codex also receives it through --cd. The ArgumentException is not reached
        // from RunAsync, which passes only normalized ids.
        IReadOnlyList<string> args = cli switch
        {
            ClaudeCli =>
            [
                "-p",
                "--input-format", "text",
                "--output-format", "text",
                "--permission-mode", "acceptEdits",
            ],
            CodexCli =>
            [
                "-c", "approval_policy='never'",
                "exec",
                "--cd", worktreePath,
                "--skip-git-repo-check",
                "--sandbox", "workspace-write",
                "-", // read the prompt from stdin
            ],
            _ => throw new ArgumentException($"Unknown CLI '{cli}'.", nameof(cli)),
        };
        // The prompt becomes standard input rather than an argument, per the class remarks.
        return new CodingTaskProcessRequest(executable, args, worktreePath, prompt, timeout);
    }

    /// <summary>
    /// Failures to resolve git or refusals of the driver configuration come back as a result with
    /// exit code -1 rather than an exception, so callers check only ExitCode and StandardError.
    /// </summary>
    private async Task<CodingTaskProcessResult> GitAsync(
        string workingDirectory, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        string git;
        try
        {
            git = SydeTor.Agent.Git.GitExecutable.Resolve();
        }
        catch (SydeTor.Agent.Git.GitNotRunnableException ex)
        {
            return new CodingTaskProcessResult(-1, string.Empty, ex.Message, false);
        }

        // The long-path setting is prepended to every invocation on Windows, including the driver
        // query, because temp-folder worktree paths with long branch names can grow deep.
        IReadOnlyList<string> overrides = OperatingSystem.IsWindows()
            ? ["-c", "core.longpaths=true"]
            : Array.Empty<string>();
        var environment = SydeTor.Agent.Git.GitInvocation.EnvironmentChanges(null);

        // Repository-configured filter and diff drivers are inspected first and
        // neutralized before the real command runs.
        IReadOnlyList<string>? driverOverrides = null;
        // The driver query is run only for commands the helper flags; all other commands run
        // directly with no overrides.
        if (SydeTor.Agent.Git.GitInvocation.RunsRepositoryDrivers(arguments))
        {
            var inspected = await runner.RunAsync(
                new CodingTaskProcessRequest(
                    git,
                    SydeTor.Agent.Git.GitInvocation.Arguments(
                        [.. overrides, .. SydeTor.Agent.Git.GitInvocation.RepositoryDriverQuery], null),
                    workingDirectory,
                    null,
                    GitTimeout)
                {
                    Environment = environment,
                }, ct).ConfigureAwait(false);
            // Exit codes 0 and 1 are both accepted from the query. A timeout is reported as -1
            // with TimedOut set, and the requested command is then not run.
            if (inspected.TimedOut || inspected.ExitCode is not (0 or 1))
                return new CodingTaskProcessResult(
                    inspected.TimedOut ? -1 : inspected.ExitCode,
                    string.Empty,
                    "git could not read the repository's filter and diff driver "
                    + "configuration, so it was not run: "
                    + inspected.StandardError.Trim(),
                    inspected.TimedOut);

            try
            {
                // Overrides are derived from the query output. A refusal exception becomes a -1
                // result, so the command never runs with that configuration.
                driverOverrides = SydeTor.Agent.Git.GitInvocation.RepositoryDriverOverrides(
                    inspected.StandardOutput, workingDirectory);
            }
            catch (SydeTor.Agent.Git.GitConfigurationRefusedException ex)
            {
                return new CodingTaskProcessResult(-1, string.Empty, ex.Message, false);
            }
        }

        // The real command gets the same environment, timeout and long-path prefix as the query,
        // and no standard input.
        return await runner.RunAsync(
            new CodingTaskProcessRequest(
                    git,
                    SydeTor.Agent.Git.GitInvocation.Arguments([.. overrides, .. arguments], driverOverrides),
                    workingDirectory,
                    null,
                    GitTimeout)
                {
                    Environment = environment,
                }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort cleanup: removes the worktree directory and deletes its branch.
    /// </summary>
    private async Task CleanUpWorktreeAsync(string repoPath, string worktreePath, string branch)
    {
        // The worktree is removed before the branch because git will not delete a branch checked
        // out in a worktree. --force discards uncommitted files, and -D deletes unmerged branches.
        // Non-zero exit codes are ignored; only exceptions are logged.
        try
        {
            await GitAsync(repoPath, ["worktree", "remove", "--force", worktreePath], CancellationToken.None)
                .ConfigureAwait(false);
            await GitAsync(repoPath, ["branch", "-D", branch], CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not clean up coding-task worktree {Worktree}", worktreePath);
        }
    }

    /// <summary>
    /// Stderr is left out. Up to ten non-blank stdout lines come first with carriage returns
    /// stripped, then the outcome sentence, then the diff stat when present.
    /// </summary>
    private static string BuildSummary(CodingTaskProcessResult run, bool hasChanges, string diffStat, string branch)
    {
        var sb = new StringBuilder();
        // First non-empty output lines are usually the CLI's own summary of the change.
        var headLines = run.StandardOutput.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Take(10)
            .ToList();
        if (headLines.Count > 0)
            sb.AppendLine(string.Join('\n', headLines));

        sb.AppendLine(hasChanges
            ? $"Changes committed on branch '{branch}' — review the diff before merging (nothing was merged or pushed)."
            : "No changes were made; the worktree and branch were cleaned up.");
        if (!string.IsNullOrWhiteSpace(diffStat))
            sb.AppendLine(diffStat);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Recognizes a signed-out CLI in the transcript and offers the exact remedy
    /// rather than leaving the operator to dig a login error out of stderr.
    /// </summary>
    private static string LoginHint(string cli, string transcript)
    {
        // Matching is case-insensitive over the whole combined transcript, so any occurrence in
        // stdout or stderr counts.
        var mentionsAuth = transcript.Contains("log in", StringComparison.OrdinalIgnoreCase)
            || transcript.Contains("login", StringComparison.OrdinalIgnoreCase)
            || transcript.Contains("logged out", StringComparison.OrdinalIgnoreCase)
            || transcript.Contains("authenticat", StringComparison.OrdinalIgnoreCase);
        if (!mentionsAuth)
            return string.Empty;
        // Any CLI other than claude receives the codex sign-in command.
        return cli == ClaudeCli
            ? " The CLI may not be signed in — run 'claude /login' once interactively."
            : " The CLI may not be signed in — run 'codex login' once interactively.";
    }

    private static string Combine(CodingTaskProcessResult result)
    {
        // The separating newline is added only when stderr has non-blank content.
        return string.IsNullOrWhiteSpace(result.StandardError)
            ? result.StandardOutput
            : result.StandardOutput + "\n" + result.StandardError;
    }

    private static string Tail(string value, int maxChars)
    {
        // Keeps the end of the text: a 1,000-character value with maxChars 500 returns characters
        // 500 through 999.
        return value.Length <= maxChars ? value : value[^maxChars..];
    }

    private static string FirstLine(string value)
    {
        // The whole value is trimmed first, so leading blank lines are skipped, and a CRLF ending
        // is cut back to the bare line.
        var trimmed = value.Trim();
        var newline = trimmed.IndexOf('\n');
        return newline < 0 ? trimmed : trimmed[..newline].TrimEnd('\r');
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, trimmed, or null when none
        // qualifies.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }
}
