/*
 * Describes read-only context lookups as immutable records. A plan holds identifiers, a time
 * window and budgets; other records hold the outcome of each retrieval lane attempt and how
 * recently each account was synced.
 */
namespace SydeTor.Abstractions.Context;

/// <summary>A deterministic, read-only lookup plan derived before any model sees CRM material.</summary>
public sealed record ContextQueryPlan
{
    public string QueryFingerprint { get; init; }
    public IReadOnlyList<string> Entities { get; init; } = [];
    public IReadOnlyList<string> Identifiers { get; init; } = [];
    public IReadOnlyList<string> RequiredClaimSlots { get; init; } = ["source-evidence"];
    public string TemporalIntent { get; init; } = "current";
    public DateTimeOffset? EffectiveAt { get; init; }
    public DateTimeOffset? KnownAt { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }
    public IReadOnlyList<Guid> AccountIds { get; init; } = [];
    /// <summary>
    /// Unless set at init, a plan is capped at 32 sources, 2500 tokens, 8192 wire tokens and one
    /// expansion round.
    /// </summary>
    public int MaximumSources { get; init; } = 32;
    public int MaximumTokens { get; init; } = 2500;
    public int MaximumWireTokens { get; init; } = 8192;
    public int MaximumExpansionRounds { get; init; } = 1;
}

public sealed record ContextLaneAttempt
{
    public required string Lane { get; init; }
    /// <summary>
    /// An attempt reads "not-attempted" until a status is assigned.
    /// </summary>
    public string Status { get; init; } = "not-attempted";
    public int Candidates { get; init; }
    public int Round { get; init; }
    public string? Reason { get; init; }
}

public sealed record ContextCollectionFreshness
{
    public required Guid AccountId { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public string Status { get; init; } = "unknown";
}
