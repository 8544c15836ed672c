namespace SydeTor.LlmRouting.Models;

/// <summary>One observed outcome of adaptive work: what failed, what evidence backed it, and whether it progressed.</summary>
public sealed record AdaptiveReasoningObservation
{
    public string WorkId { get; init; } = string.Empty;
    public long Sequence { get; init; }
    public string EvidenceId { get; init; } = string.Empty;
    public AdaptiveFailure Failure { get; init; }
    public AdaptiveEvidence Evidence { get; init; }
    public bool MadeProgress { get; init; }
    public bool AcceptancePassed { get; init; }
}
