namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Host-owned authority a working context is bound to: the objective, its digest and the mission
/// state it was captured at. A checkpoint taken under one authority is reused only while the
/// digest and versions still match.
/// </summary>
public sealed record WorkingContextAuthority
{
    public string Objective { get; init; } = string.Empty;
    public string Digest { get; init; } = string.Empty;
    public int SteeringRevision { get; init; }
    public long MissionStateVersion { get; init; }
    public IReadOnlyList<string> Constraints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AcceptanceCriteria { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CompletedReceiptIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PendingCallIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnresolvedIssues { get; init; } = Array.Empty<string>();
    public string? BudgetReference { get; init; }

    /// <summary>Null allows every source account of the profile; an empty set allows none.</summary>
    public IReadOnlySet<Guid>? AllowedSourceAccountIds { get; init; }
}
