/*
 * Runs a coding-task process request asynchronously, returning its result; cancellable.
 */
namespace SydeTor.Agent.CodingTasks;

public interface ICodingTaskProcessRunner
{
    Task<CodingTaskProcessResult> RunAsync(CodingTaskProcessRequest request, CancellationToken ct = default);
}
