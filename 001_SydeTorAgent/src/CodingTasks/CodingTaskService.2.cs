using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.CodingTasks;

namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Runs an automated fix / feature implementation end to end:
///   create an isolated git worktree on a fresh branch → launch Claude Code (or
///   Codex) headlessly with the task prompt → commit whatever it changed on that
///   branch → hand back the branch + a transcript tail.
///
/// NEVER pushes or merges — the operator reviews the committed branch first.
/// NEVER spawns a login shell. The CLI is started directly and the whole prompt
/// is written to its stdin (`claude -p` / `codex exec -`).
/// </summary>
public sealed class CodingTaskService : ICodingTaskService
{
    public const string ClaudeCli = "claude";
    public const string CodexCli = "codex";

    /// <summary>Bounds every git invocation (worktree add / commit / status).</summary>
    private static readonly TimeSpan GitTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Options are held as IOptions and read once per RunAsync, so each task sees one snapshot.
    /// MaxConcurrent is read only here, when the gate is built.
    /// </summary>
    private readonly IOptions<CodingTaskOptions> _options;
    private readonly ICodingTaskProcessRunner _runner;
    private readonly ICodingTaskCliLocator _cliLocator;
    private readonly ILogger<CodingTaskService> _logger;

    // One automated coding task at a time by default: each pins a multi-minute
    // AI CLI run, so parallel fixes are limited by the configured concurrency.
    private readonly SemaphoreSlim _gate;

    public CodingTaskService(
        IOptions<CodingTaskOptions> options,
        ICodingTaskProcessRunner runner,
        ICodingTaskCliLocator cliLocator,
        ILogger<CodingTaskService> logger)
    {
        _options = options;
        _runner = runner;
        _cliLocator = cliLocator;
        _logger = logger;
        // Clamped to at least 1 so a zero or negative MaxConcurrent can't create a gate that never
        // admits a task.
        _gate = new SemaphoreSlim(Math.Max(1, options.Value.MaxConcurrent));
    }

    public async Task<CodingTaskResult> RunAsync(
        CodingTaskRequest request, CancellationToken ct = default)
    {
        var options = _options.Value;
        var stopwatch = Stopwatch.StartNew();

        // Cheap validation runs before the gate is taken, so bad requests fail fast without
        // waiting behind a running task.
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return Fail("title is required.", stopwatch: stopwatch);
        }
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            return Fail("prompt is required (the bug description/stack trace plus fix instructions).",
                stopwatch: stopwatch);
        }

        var repoPath = FirstNonEmpty(request.RepoPath, options.DefaultRepoPath);
        if (repoPath is null)
        {
            return Fail(
                "No repository path configured. Pass repoPath on the request or set the " +
                "CodingTasks:DefaultRepoPath configuration value — the engine never guesses a repo.",
                stopwatch: stopwatch);
        }
        // The path is made absolute so that error messages and the git working directory are
        // stable regardless of the process's current directory.
        repoPath = Path.GetFullPath(repoPath);
        if (!Directory.Exists(repoPath))
        {
            return Fail($"Repository path does not exist: {repoPath}", stopwatch: stopwatch);
        }

        // The request wins over configuration, and "claude" is used when neither is set. An
        // unrecognized name yields null, never a silent fallback.
        var cli = NormalizeCli(FirstNonEmpty(request.PreferredCli, options.PreferredCli) ?? ClaudeCli);
        if (cli is null)
        {
            return Fail(
                $"Unknown coding CLI '{request.PreferredCli ?? options.PreferredCli}'. " +
                $"Supported: '{ClaudeCli}' (Claude Code) or '{CodexCli}'.",
                stopwatch: stopwatch);
        }

        // Serialize: only one coding task drives the CLI + repo at a time.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Everything after WaitAsync sits inside this try, so every return or throw releases
        // exactly one slot.
        try
        {
            // 1. Confirm the target is actually a git repo before touching it.
            var repoProbe = await GitAsync(
                repoPath, ["rev-parse", "--is-inside-work-tree"], ct).ConfigureAwait(false);
            // A zero exit alone is not enough: inside a .git directory rev-parse prints "false",
            // so the output must also read "true".
            if (repoProbe.ExitCode != 0
                || !repoProbe.StandardOutput.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return Fail(
                    $"'{repoPath}' is not a git repository (git rev-parse --is-inside-work-tree " +
                    $"failed: {FirstLine(repoProbe.StandardError)}). Coding tasks only run against " +
                    "git repos.", cli, stopwatch: stopwatch);
            }

            // 2. Make sure the CLI exists BEFORE creating a worktree/branch we'd have to unwind.
            var executable = _cliLocator.FindExecutable(cli);
            if (executable is null)
            {
                return Fail(
                    $"The '{cli}' CLI is not installed on this machine (no executable found on PATH or in " +
                    "known install locations). Install it — or pass preferredCli for the other CLI — and retry.",
                    cli, stopwatch: stopwatch);
            }

            // 3. Create the isolated worktree on a fresh branch off the repo HEAD.
            var now = DateTime.UtcNow;
            var branchName = GenerateBranchName(options.BranchPrefix, request.Title, now);
            var worktreeRoot = Path.Combine(Path.GetTempPath(), "swarmmarshal-coding-tasks");
            Directory.CreateDirectory(worktreeRoot);
            // The branch name contains '/', which is flattened to '-' so the worktree is one
            // directory under the shared temp root.
            var worktreePath = Path.Combine(worktreeRoot, branchName.Replace('/', '-'));

            // "-b" fails if the branch already exists. The timestamp in the name keeps a retry of
            // the same title from colliding unless it lands in the same second.
            var worktreeAdd = await GitAsync(
                repoPath, ["worktree", "add", "-b", branchName, worktreePath, "HEAD"], ct)
                .ConfigureAwait(false);
            if (worktreeAdd.ExitCode != 0)
            {
                return Fail(
                    $"git worktree add failed: {Tail(Combine(worktreeAdd), 500)}",
                    cli, branchName, stopwatch: stopwatch);
            }

            string transcript;
            bool hasChanges;
            string diffStat;
            try
            {
                var headProbe = await GitAsync(
                    worktreePath, ["rev-parse", "HEAD"], ct).ConfigureAwait(false);
                // The base commit is captured before the CLI runs so the later diff covers only
                // this task's commits. If the probe failed, this is empty and the diff range
                // degrades.
                var baseCommit = headProbe.StandardOutput.Trim();

                // 4. Launch the CLI headlessly in the worktree with the whole job on stdin.
                var invocation = BuildCliInvocation(
                    cli,
                    executable,
                    request.Prompt,
                    worktreePath,
                    TimeSpan.FromMinutes(Math.Max(1, options.TimeoutMinutes)));
                _logger.LogInformation(
                    "Coding task '{Title}' running {Cli} in isolated worktree {Worktree} (branch {Branch})",
                    request.Title, cli, worktreePath, branchName);

                CodingTaskProcessResult cliResult;
                try
                {
                    // This is the only step that honours the caller's token. Git steps after it
                    // use CancellationToken.None so a cancelled caller cannot stop a commit
                    // halfway.
                    cliResult = await _runner.RunAsync(invocation, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A CLI that never started leaves an empty worktree, so it is removed before
                    // reporting.
                    await CleanUpWorktreeAsync(repoPath, worktreePath, branchName).ConfigureAwait(false);
                    return Fail(
                        $"Could not launch the '{cli}' CLI at '{executable}': {ex.Message}",
                        cli, branchName, stopwatch: stopwatch);
                }

                transcript = Combine(cliResult);
                // This keeps at least 200 chars of tail even if TranscriptTailChars is configured
                // lower.
                var transcriptTail = Tail(transcript, Math.Max(200, options.TranscriptTailChars));

                // 5. Commit whatever the CLI changed onto the branch. This runs EVEN on a
                //    non-zero exit / timeout: a partial fix is still worth inspecting.
                await GitAsync(worktreePath, ["add", "-A"], CancellationToken.None)
                    .ConfigureAwait(false);
                var status = await GitAsync(
                    worktreePath, ["status", "--porcelain"], CancellationToken.None)
                    .ConfigureAwait(false);
                // The status check comes after "add -A", so untracked files created by the CLI
                // count as changes too.
                var hasUncommitted = !string.IsNullOrWhiteSpace(status.StandardOutput);
                // Commits the CLI made itself move HEAD past the base commit and count as changes.
                var headAfter = await GitAsync(
                    worktreePath, ["rev-parse", "HEAD"], CancellationToken.None)
                    .ConfigureAwait(false);
                hasChanges = hasUncommitted
                    || (baseCommit.Length > 0 && !string.Equals(headAfter.StandardOutput.Trim(), baseCommit, StringComparison.Ordinal));

                diffStat = string.Empty;
                if (hasChanges)
                {
                    if (hasUncommitted)
                    {
                        // Inline identity so the commit works with no global git config.
                        var commit = await GitAsync(
                            worktreePath,
                            [
                                "-c", "user.name=SwarmMarshal Agent",
                                "-c", "user.email=agent@swarmmarshal.local",
                                "commit", "-m", request.Title.Trim(),
                                "-m", "Automated fix attempt by SwarmMarshal agent.",
                            ],
                            CancellationToken.None).ConfigureAwait(false);
                        if (commit.ExitCode != 0)
                        {
                            // Here the worktree and branch are deliberately not cleaned up, so the
                            // staged changes survive for manual recovery.
                            return Fail(
                                $"The CLI made changes but git commit failed: {Tail(Combine(commit), 500)}. " +
                                $"The worktree at '{worktreePath}' is kept for inspection.",
                                cli, branchName, transcriptTail, stopwatch: stopwatch);
                        }
                    }

                    // Post-commit diff = base → HEAD, the truth of what the branch contains.
                    var diff = await GitAsync(
                        worktreePath, ["diff", "--stat", baseCommit + "..HEAD"], CancellationToken.None)
                        .ConfigureAwait(false);
                    diffStat = diff.StandardOutput.Trim();
                }
                else
                {
                    // Nothing happened — tear the worktree + empty branch back down so the
                    // repo isn't littered with abandoned empty fix branches.
                    await CleanUpWorktreeAsync(repoPath, worktreePath, branchName).ConfigureAwait(false);
                }

                // Precedence: timeout beats a non-zero exit, which beats "no changes". Success
                // means a clean exit that produced a commit.
                var errorMessage = cliResult.TimedOut
                    ? $"The '{cli}' CLI hit the {Math.Max(1, options.TimeoutMinutes)}-minute timeout and its process " +
                      $"tree was killed." + (hasChanges
                          ? " Partial changes were committed on the branch for inspection."
                          : string.Empty)
                    : cliResult.ExitCode != 0
                        ? $"The '{cli}' CLI exited with code {cliResult.ExitCode}." +
                          LoginHint(cli, transcript)
                        : !hasChanges
                            ? "The '" + cli + "' CLI completed but made no changes; the worktree and " +
                              "branch were cleaned up."
                            : null;

                var success = errorMessage is null;
                var summary = BuildSummary(cliResult, hasChanges, diffStat, branchName);
                _logger.LogInformation(
                    "Coding task '{Title}' finished: success={Success} changes={HasChanges} branch={Branch}",
                    request.Title, success, hasChanges, branchName);

                return new CodingTaskResult
                {
                    Success = success,
                    BranchName = branchName,
                    WorktreePath = hasChanges ? worktreePath : null,
                    Summary = summary,
                    DiffStat = diffStat,
                    Error = errorMessage,
                    CliUsed = cli,
                    Duration = stopwatch.Elapsed,
                    TranscriptTail = transcriptTail,
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller gave up — don't leave a half-driven worktree behind.
                await CleanUpWorktreeAsync(repoPath, worktreePath, branchName).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fresh branch name: <c>{prefix}/{slug(title)}-{yyyyMMdd-HHmmss}</c>, e.g.
    /// <c>agents/fix-membrane-index-attachments-20260709-221500</c>. Pure function of
    /// the title + clock so it's directly unit-testable without spawning anything.
    /// </summary>
    public static string GenerateBranchName(string branchPrefix, string title, DateTime timestampUtc)
    {
        // Example: prefix " agents/fix/ ", title "Fix: Membrane index!" and 2026-07-09 22:15:00
        // UTC give "agents/fix/fix-membrane-index-20260709-221500".
        var slug = Slugify(title);
        var prefix = branchPrefix.Trim().Trim('/');
        // A blank or slash-only prefix would produce a ref starting with '/', so the default
        // prefix is used instead.
        if (prefix.Length == 0) prefix = "agents/fix";
        return $"{prefix}/{slug}-{timestampUtc:yyyyMMdd-HHmmss}";
    }

    /// <summary>
    /// Slug: lowercase, ASCII letters + digits only, runs of everything else
    /// collapsed to one hyphen, no leading/trailing hyphens, capped at 40 chars.
    /// Degenerate / all-punctuation titles fall back to <c>task</c> so the branch
    /// ref is never empty.
    /// </summary>
    private static string Slugify(string title)
    {
        var sb = new StringBuilder(title.Length);
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            // Non-ASCII letters are treated as separators, so a title in another script can
            // collapse to "task".
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9')
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }

        var slug = sb.ToString().Trim('-');
        if (slug.Length == 0) return "task";
        // Cutting at 40 can leave a trailing hyphen (e.g. "abc-" at the boundary), so it is
        // trimmed again; the result may be shorter than 40.
        return slug.Length > 40 ? slug[..40].TrimEnd('-') : slug;
    }

    /// <summary>Normalizes a user-supplied CLI name to <see cref="ClaudeCli"/> /
    /// <see cref="CodexCli"/>, or null when unrecognized.</summary>
    public static string? NormalizeCli(string preferredCli) =>
        preferredCli.Trim().ToLowerInvariant().Replace("-", string.Empty).Replace(" ", string.Empty) switch
        {
            ClaudeCli or "claudecode" or "claudecli" => ClaudeCli,
            CodexCli or "codexcli" => CodexCli,
            _ => null,
        };

    /// <summary>
    /// Builds the exact headless invocation for a CLI. The prompt is always
    /// written to the process's stdin. Pure function — directly unit-testable.
    /// </summary>
    public static CodingTaskProcessRequest BuildCliInvocation(
        string cli, string executable, string prompt, string worktreePath, TimeSpan timeout)
    {
        IReadOnlyList<string> arguments = cli switch
        {
            // Print mode reads the whole prompt from stdin as plain text and
            // applies edits without interactive approval.
            ClaudeCli =>
            [
                "-p",
                "--input-format", "text",
                "--output-format", "text",
                "--permission-mode", "acceptEdits"
            ],
            // Treat `-` as read the whole multi-line PROMPT from stdin. Keep the
            // approval policy as Codex's top-level option, not a pseudo-subcommand.
            CodingTaskService.CodexCli =>
            [
                "-c", "approval_policy='never'",
                "exec", "--cd", worktreePath, "--skip-git-repo-check",
                "--sandbox", "workspace-write", "-"
            ],
            _ => throw new ArgumentException(
                "Unknown CLI '" + cli + "'.", nameof(cli))
        };

        return new CodingTaskProcessRequest(
            FileName: executable,
            Arguments: arguments,
            WorkingDirectory: worktreePath,
            StandardInput: prompt,
            Timeout: timeout);
    }

    private Task<CodingTaskProcessResult> GitAsync(
        string workingDirectory, IReadOnlyList<string> arguments, CancellationToken ct) =>
        _runner.RunAsync(
            new CodingTaskProcessRequest("git", arguments, workingDirectory, null, GitTimeout), ct);

    /// <summary>
    /// Best-effort teardown of a worktree + its fresh branch. Never throws: this
    /// runs on failure/abandonment paths where a cleanup error must not mask the
    /// real result (or the original exception).
    /// </summary>
    private async Task CleanUpWorktreeAsync(string repoPath, string worktreePath, string branch)
    {
        try
        {
            // The worktree must be removed before "branch -D", because git refuses to delete a
            // branch that is checked out in a worktree. "--force" discards uncommitted edits.
            await GitAsync(
                repoPath, ["worktree", "remove", "--force", worktreePath], CancellationToken.None)
                .ConfigureAwait(false);
            await GitAsync(repoPath, ["branch", "-D", branch], CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cleanup failures are only logged, leaving a stray worktree or branch behind rather
            // than replacing the real outcome.
            _logger.LogWarning(ex, "Could not clean up coding-task worktree {Worktree}", worktreePath);
        }
    }

    private static string BuildSummary(
        CodingTaskProcessResult run, bool hasChanges, string diffStat, string branch)
    {
        var sb = new StringBuilder();

        // The final lines of CLI output usually hold its own closing summary.
        var tailLines = run.StandardOutput
            .Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .TakeLast(10)
            .ToList();
        if (tailLines.Count > 0)
        {
            sb.AppendLine(string.Join('\n', tailLines));
        }

        sb.AppendLine(hasChanges
            ? $"Changes committed on branch '{branch}' — review the diff before merging (nothing was merged or pushed)."
            : "No changes were made; the worktree and branch were cleaned up.");

        if (!string.IsNullOrWhiteSpace(diffStat))
        {
            sb.AppendLine(diffStat);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// When the CLI dies with login-looking output, point at the one-time
    /// interactive login the operator has to run — otherwise the failure looks
    /// like a mystery in the task report.
    /// </summary>
    private static string LoginHint(string cli, string transcript)
    {
        // These are plain substring checks, so "authenticat" matches both "authenticate" and
        // "authentication". Any transcript mentioning login triggers the hint, even when the
        // failure has another cause.
        if (!transcript.Contains("log in", StringComparison.OrdinalIgnoreCase)
            && !transcript.Contains("login", StringComparison.OrdinalIgnoreCase)
            && !transcript.Contains("logged out", StringComparison.OrdinalIgnoreCase)
            && !transcript.Contains("authenticat", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return cli == ClaudeCli
            ? " The CLI may not be signed in — run 'claude /login' once interactively."
            : " The CLI may not be signed in — run 'codex login' once interactively.";
    }

    private static string Combine(CodingTaskProcessResult result) =>
        string.IsNullOrWhiteSpace(result.StandardError)
            ? result.StandardOutput
            : result.StandardOutput + "\n" + result.StandardError;

    /// <summary>
    /// This keeps the last maxChars characters, e.g. 500 of a 2,000-char transcript gives
    /// characters 1,500 to 1,999.
    /// </summary>
    private static string Tail(string value, int maxChars) =>
        value.Length <= maxChars ? value : value[^maxChars..];

    private static string? FirstLine(string value)
    {
        var trimmed = value.Trim();
        var newline = trimmed.IndexOf('\n');
        return newline >= 0 ? trimmed[..newline].TrimEnd('\r') : trimmed;
    }

    /// <summary>
    /// Whitespace-only values count as absent, and the winning value is returned trimmed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private static CodingTaskResult Fail(
        string error, string cliUsed = "", string branch = "", string tail = "",
        Stopwatch stopwatch = default!) =>
        new()
        {
            Success = false,
            Error = error,
            CliUsed = cliUsed,
            BranchName = branch,
            TranscriptTail = tail,
            Duration = stopwatch?.Elapsed ?? TimeSpan.Zero,
        };
}
