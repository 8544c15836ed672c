#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Receives the resolved per-turn context before <see cref="IAgentTurnRunner"/> persists the turn and completes it.
/// Throwing from the handler rolls back the turn and rethrows to the caller of <see cref="IAgentTurnRunner.RunAsync"/>.
/// </summary>
public interface IAgentTurnCompletionHandler
{
    /// <summary>
    /// Executes host-specific post-run work against the final assistant text and metadata.
    /// </summary>
    Task OnTurnCompletedAsync(AgentTurnCompletedContext context, CancellationToken ct = default);
}
