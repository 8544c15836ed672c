/*
 * Supplies the ordered route set for one turn request as a ValueTask, which can complete without
 * allocation when the lanes are already at hand.
 */
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Routing;

/// <summary>
/// Supplies the ordered routes for one accepted user turn. Implementations
/// must return a snapshot; switcher changes affect only the next accepted turn.
/// </summary>
public interface IAgentLaneSource
{
    ValueTask<AgentLaneSet> GetLanesAsync(
        AgentTurnRequest request,
        CancellationToken ct = default);
}
