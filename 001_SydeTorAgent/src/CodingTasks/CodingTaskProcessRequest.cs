namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// One child process for a coding task: the executable, its arguments, the directory it runs in,
/// the text written to its stdin (null for none) and the inactivity timeout after which its tree
/// is killed. Environment entries with a null value are removed from the child's environment.
/// </summary>
public sealed record CodingTaskProcessRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    string? StandardInput,
    TimeSpan Timeout)
{
    public IReadOnlyDictionary<string, string?>? Environment { get; init; }
}
