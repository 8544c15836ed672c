/*
 * Marks some tool ids as barriers and waits for a tool call's completion decision.
 */
namespace SydeTor.Agent.Runtime;

public interface IHostToolCompletionBarrier
{
    bool IsBarrier(string toolId);
    Task<HostToolCompletionDecision> WaitAsync(string toolCallId, CancellationToken ct);
}
