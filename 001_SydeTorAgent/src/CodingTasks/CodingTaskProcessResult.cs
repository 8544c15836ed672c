namespace SydeTor.Agent.CodingTasks;

/// <summary>How a coding-task process ended. A timed-out process reports exit code -1.</summary>
public sealed record CodingTaskProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut);
