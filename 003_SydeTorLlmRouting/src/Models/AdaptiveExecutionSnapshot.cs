namespace SydeTor.LlmRouting.Models;

/// <summary>
/// Session state of adaptive decisions, carried between turns by the agent's adaptive context.
/// </summary>
public sealed record AdaptiveExecutionSnapshot
{
    public required AdaptiveWorkIdentity Identity { get; init; }
    public required AdaptiveWorkAuthority Authority { get; init; }

    /// <summary>The route the work last ran on, or null before the first observed response.</summary>
    public AdaptiveRouteState? CurrentRoute { get; init; }

    /// <summary>Every decision record in the order it was made.</summary>
    public IReadOnlyList<AdaptiveDecisionRecord> Decisions { get; init; } = [];
}
