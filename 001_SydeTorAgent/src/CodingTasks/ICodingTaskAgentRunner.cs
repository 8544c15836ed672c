namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Runs a coding CLI through the host's own lane adapters instead of the plain process invocation.
/// CodingTaskService uses it only for the CLIs it reports as supported.
/// </summary>
public interface ICodingTaskAgentRunner
{
    bool Supports(string cli);

    Task<CodingTaskProcessResult> RunAsync(CodingTaskAgentRun run, CancellationToken ct = default);
}
