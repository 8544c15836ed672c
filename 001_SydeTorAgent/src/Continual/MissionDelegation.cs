using SydeTor.LlmRouting;
using SydeTor.Skills;
using System.Threading.Channels;
using SydeTor.Abstractions.Tools;

namespace SydeTor.Agent.Continual;

/// <summary>Child objective request supplied through the harness tool surface.</summary>
public sealed record MissionDelegationSpec
{
    public required string DelegationId { get; init; }
    public required string Objective { get; init; }
    /// <summary>
    /// An omitted role falls back to "specialist".
    /// </summary>
    public string Role { get; init; } = "specialist";
    /// <summary>
    /// Record equality compares these lists by reference, so two specs with equal contents but
    /// separate list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> SuccessCriteria { get; init; }
    public IReadOnlyList<MissionEvidenceRequirement> EvidenceRequirements { get; init; } = [];
    public required IReadOnlyList<string> AllowedToolIds { get; init; }
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    public IReadOnlyList<MissionResourceGrant> Resources { get; init; } = [];
    public IReadOnlyList<Guid> DependencyIds { get; init; } = [];
    /// <summary>This child must only consume parent context after these receipts verify under the harness-owned retriever.</summary>
    public IReadOnlyList<string> ParentReceiptIds { get; init; } = [];
    public string? BudgetReference { get; init; }
    public int? BudgetToolCalls { get; init; }
    public DateTimeOffset? DeadlineUtc { get; init; }
}

/// <summary>Harness-normalized delegation with a receipt-bound context view and child authority.</summary>
public sealed record MissionDelegation(
    MissionDelegationSpec Spec,
    string SpecificationHash,
    int ParentAuthorityRevision,
    int ParentConstraintVersion,
    int Depth)
{
    public bool RetiredByParent { get; init; }
    public string? ContextFingerprint { get; init; }
    public IReadOnlyList<string> BoundReceiptIds { get; init; } = [];
    /// <summary>
    /// Each instance gets its own empty dictionary, so an unset map is empty rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> WritableBaseHashes { get; init; } =
        new Dictionary<string, string>();
}

public sealed record MissionDelegationResult(
    string Status,
    ContinualObjectiveSnapshot Child,
    string? Reason = null) : SydeTor.Abstractions.Context.IContextPackEvidence
{
    /// <summary>
    /// The explicit implementation keeps this member off the record's public surface, and a
    /// delegation result never carries a working-context source pack.
    /// </summary>
    SydeTor.Abstractions.Context.ContextPack? SydeTor.Abstractions.Context.IContextPackEvidence.WorkingContextSourcePack => null;
}

/// <summary>Fan-in result. A provider's "done" is only a child report; complete child state and criteria decide.</summary>
public sealed record MissionDelegationJoin(
    bool Complete,
    IReadOnlyList<ContinualObjectiveSnapshot> Children,
    IReadOnlyList<string> Blockers) : SydeTor.Abstractions.Context.IContextPackEvidence
{
    /// <summary>
    /// As with the single-child result, a join never supplies a working-context source pack.
    /// </summary>
    SydeTor.Abstractions.Context.ContextPack? SydeTor.Abstractions.Context.IContextPackEvidence.WorkingContextSourcePack => null;
}
