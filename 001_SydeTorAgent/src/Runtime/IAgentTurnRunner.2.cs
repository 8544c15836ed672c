#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Executes one full agent turn: conversation immersion, context injection,
/// tool retrieval, SK tool-loop invocation, and event forwarding.
/// UI layers subscribe to <see cref="TurnEvent"/> instances instead of
/// synthesizing turns themselves.
/// </summary>
public interface IAgentTurnRunner
{
    /// <summary>
    /// Starts one full agent turn and streams progress as <see cref="TurnEvent"/> instances.
    /// </summary>
    IAsyncEnumerable<TurnEvent> RunAsync(
        AgentTurnRequest request,
        CancellationToken ct = default);
}
