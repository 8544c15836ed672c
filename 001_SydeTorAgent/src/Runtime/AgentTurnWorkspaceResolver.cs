/*
 * Two per-turn runtime contracts. One resolves the physical workspace root for a turn request. The
 * other returns a disposable hold on lane attempts for a request while an operator intervention is
 * observed.
 */
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Supplies one physical root aligned with the immutable workspace boundary
/// advertised to the selected provider's analytics. It never broadens or merges
/// an existing boundary.
/// </summary>
public interface IAgentTurnWorkspaceResolver
{
    ValueTask<string> ResolveWorkspaceRootAsync(
        AgentTurnRequest request,
        CancellationToken ct = default);
}

/// <summary>
/// Serializes or suspends every lane attempt that could share the turn's actor
/// and therefore its provider workspace/utilization analytics while an operator
/// intervention is being observed around a provider boundary.
/// </summary>
public interface IAgentTurnLaneHold
{
    /// <summary>
    /// sharedMetadata is a mutable string dictionary, so the hold and its caller can exchange
    /// values through it.
    /// </summary>
    IDisposable HoldForRequest(
        AgentTurnRequest request,
        IDictionary<string, string> sharedMetadata);
}
