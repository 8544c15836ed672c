/*
 * The coding-task contract: a request names a mode, a title, the prompt and optionally the
 * repository and CLI to use; the result reports success, the branch and worktree that hold the
 * changes, a summary and the tail of the CLI transcript. Options carry the host's defaults.
 */
namespace SydeTor.Abstractions.CodingTasks;

public enum CodingTaskMode
{
    /// <summary>A coding CLI runs the prompt in a fresh worktree on a new branch.</summary>
    FreeformCli,

    /// <summary>A patch to a local repository under a repair grant.</summary>
    LocalRepoPatch,

    /// <summary>Executed by the verified mission executor.</summary>
    VerifiedMission
}

public enum CodingTaskOutcome
{
    Completed,
    Failed,
    ExecutionUnavailable
}

public sealed record CodingTaskRequest
{
    public CodingTaskMode Mode { get; init; }
    public string Title { get; init; } = "";
    public string Prompt { get; init; } = "";
    public string? RepoPath { get; init; }
    public string? PreferredCli { get; init; }
    public bool UseExistingCheckout { get; init; }
    public IReadOnlyList<string> AllowedToolIds { get; init; } = [];
}

public sealed record CodingTaskResult
{
    public bool Success { get; init; }
    public CodingTaskOutcome Outcome { get; init; }
    public string? Error { get; init; }
    public string CliUsed { get; init; } = "";
    public string BranchName { get; init; } = "";
    public string? WorktreePath { get; init; }
    public string? Summary { get; init; }
    public string? DiffStat { get; init; }
    public string TranscriptTail { get; init; } = "";
    public TimeSpan Duration { get; init; }
}

/// <summary>Host defaults for coding tasks (configuration section CodingTasks).</summary>
public sealed class CodingTaskOptions
{
    public string? DefaultRepoPath { get; set; }
    public string? PreferredCli { get; set; }
    public string BranchPrefix { get; set; } = "coding-task";
    public int TimeoutMinutes { get; set; } = 30;
    public int MaxConcurrent { get; set; } = 1;
    public int TranscriptTailChars { get; set; } = 4000;
}

public interface ICodingTaskService
{
    Task<CodingTaskResult> RunAsync(CodingTaskRequest request, CancellationToken ct = default);
}

/// <summary>Runs <see cref="CodingTaskMode.VerifiedMission"/> requests.</summary>
public interface IVerifiedCodingTaskExecutor
{
    Task<CodingTaskResult> RunAsync(CodingTaskRequest request, CancellationToken ct = default);
}

/// <summary>The repository checkout a mission's coding work runs in.</summary>
public sealed record CodingWorkspaceIdentity(string RepositoryPath, string WorktreePath, string BranchName, string BaseCommit);

/// <summary>Durable progress of a mission's coding run.</summary>
public sealed record CodingRunState
{
    public CodingWorkspaceIdentity? Workspace { get; init; }
    public CodingTaskResult? LastResult { get; init; }
    public int Attempts { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
