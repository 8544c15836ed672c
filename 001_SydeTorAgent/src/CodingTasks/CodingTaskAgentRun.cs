namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Resolved inputs for one CLI coding-task run.
/// <see cref="WorktreePath"/> is the per-task worktree and <see cref="Prompt"/> is passed already expanded.
/// </summary>
public sealed record CodingTaskAgentRun(
    string Cli,
    string Prompt,
    string WorktreePath,
    string Title,
    string BranchName,
    TimeSpan InactivityTimeout);
