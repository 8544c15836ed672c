using System.Text.Json;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Structured lane-routing success or failure payload.
/// </summary>
/// <remarks>
/// Selection and failure handling stay separate so chat and coding flows can
/// surface actionable failure guidance without rerunning routing twice.
/// </remarks>
public sealed record LaneRouteSelectionResult
{
    /// <summary>
    /// Gets the ordered candidate chain.
    /// </summary>
    public IReadOnlyList<LaneRouteCandidate> Candidates { get; init; } = Array.Empty<LaneRouteCandidate>();

    /// <summary>
    /// Gets whether transient failover may continue beyond the first candidate.
    /// </summary>
    public bool AllowTransientFailover { get; init; }

    /// <summary>
    /// Gets the failure classification.
    /// </summary>
    public LaneRouteFailureKind FailureKind { get; init; }

    /// <summary>
    /// Gets the operator-facing failure message.
    /// </summary>
    public string? FailureMessage { get; init; }

    /// <summary>
    /// Gets the best usable fallback that was not preferred or not allowed.
    /// </summary>
    public LaneRouteCandidate? BestAvailableFallback { get; init; }

    /// <summary>
    /// Gets the suggested frontier upgrade when frontier enforcement blocked.
    /// </summary>
    public LaneRouteCandidate? SuggestedFrontierUpgrade { get; init; }

    /// <summary>
    /// Gets whether the result contains at least one candidate.
    /// </summary>
    public bool IsSuccess => Candidates.Count > 0 && FailureKind == LaneRouteFailureKind.None;
}

/// <summary>
/// Describes the current frontier-enforcement posture for lane routing.
/// </summary>
public sealed record LaneFrontierGateState(
    bool IsFrontierRequired,
    bool AllowDegradedOnce,
    string ScopeLabel = "this workspace");

/// <summary>
/// Resolves frontier-enforcement state outside the low-level lane router.
/// </summary>
public interface ILaneFrontierGateQuery
{
    /// <summary>
    /// Evaluates the current frontier gate for a session and optional one-shot degraded override.
    /// </summary>
    LaneFrontierGateState Evaluate(
        string sessionId,
        string? turnId);

    /// <summary>
    /// Clears any only-use-if-available context for a session. The low-level
    /// lane router is stateless, so this hook defaults to a no-op.
    /// </summary>
    void ClearUnavailable(string sessionId)
    {
    }

    /// <summary>
    /// Creates the owner-facing exception for a failed route selection.
    /// </summary>
    LlmRouteSelectionBlockedException BuildBlockedException(
        string sessionId,
        string functionType,
        LaneRouteSelectionResult result,
        IReadOnlyList<LaneAvailableModel> inventory)
        => new(string.IsNullOrWhiteSpace(result.FailureMessage)
            ? "No frontier AI model is available right now."
            : result.FailureMessage);
}
