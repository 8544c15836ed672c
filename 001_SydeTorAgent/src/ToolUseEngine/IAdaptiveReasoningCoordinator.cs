using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Keeps the durable adaptive-reasoning state of one work item and decides, from what the engine
/// observes, whether the work should move to another route. Every call takes the state the
/// previous call returned and returns the next one; the engine never edits the state itself.
/// </summary>
public interface IAdaptiveReasoningCoordinator
{
    /// <summary>Loads the state of the work under the given authority.</summary>
    Task<AdaptiveExecutionSnapshot> LoadAsync(
        AdaptiveWorkIdentity identity, AdaptiveWorkAuthority authority, CancellationToken ct);

    /// <summary>Counts one physical model call against the work.</summary>
    Task<AdaptiveExecutionSnapshot> RecordUsageAsync(
        AdaptiveExecutionSnapshot state, AdaptiveUsageReference usage, CancellationToken ct);

    /// <summary>Judges one observation on the current route; a decision it makes is appended to the state.</summary>
    Task<AdaptiveExecutionSnapshot> ObserveAsync(
        AdaptiveExecutionSnapshot state,
        AdaptiveReasoningObservation observation,
        AdaptiveRouteState? currentRoute,
        LlmRouterOptions admission,
        string userRequest,
        string? budgetReference,
        CancellationToken ct);

    /// <summary>Records that the engine did not apply a decision, and why.</summary>
    Task<AdaptiveExecutionSnapshot> RefuseProposalAsync(
        AdaptiveExecutionSnapshot state,
        AdaptiveDecisionRecord decision,
        string reason,
        string boundary,
        CancellationToken ct);

    /// <summary>Records the first response after an applied decision, with the usage that paid for it.</summary>
    Task<AdaptiveExecutionSnapshot> RecordBoundaryAsync(
        AdaptiveExecutionSnapshot state,
        AdaptiveDecisionRecord decision,
        AdaptiveRouteState? observedRoute,
        string? boundary,
        CancellationToken ct,
        IReadOnlyList<string> usageReferences);

    /// <summary>Records the route a response came from when no decision was pending.</summary>
    Task<AdaptiveExecutionSnapshot> RecordObservedRouteAsync(
        AdaptiveExecutionSnapshot state, AdaptiveRouteState? observedRoute, CancellationToken ct);
}
