namespace SydeTor.LlmRouting.Models;

/// <summary>
/// One audited adaptive decision awaiting its gateway lease, held by the agent's adaptive context.
/// A decision is recorded once per outcome: records that share <see cref="Decision"/> tell its
/// history (proposed, applied, refused).
/// </summary>
public sealed record AdaptiveDecisionRecord
{
    public Guid Id { get; init; }
    public required AdaptiveDecision Decision { get; init; }
    public AdaptiveDecisionOutcome Outcome { get; init; }
    public string? OutcomeReason { get; init; }
    public AdaptiveRouteState? Before { get; init; }
    public AdaptiveRouteState? After { get; init; }

    /// <summary>Digest of the work authority the decision was made under.</summary>
    public string AuthorityDigest { get; init; } = string.Empty;
}
