/*
 * Data shapes with no behavior: an audit record embeds an evidence summary, which holds a growable
 * list of scored candidates, alongside a three-weight policy with an optional budget and a request
 * made of constraint fields.
 */
namespace SydeTor.Agent.Catalog;

public sealed record CoreScoutAuditSummary(
    string AuditId,
    DateTime OccurredAtUtc,
    string EventKind,
    string Actor,
    string FunctionType,
    string Route,
    string Reason,
    bool Succeeded,
    string SessionId,
    string TurnId,
    string CorrelationId,
    CoreScoutEvidenceSummary Evidence);

public sealed class CoreScoutEvidenceSummary
{
    /// <summary>
    /// Defaults to true and can only be set at initialization, so an instance built without setting
    /// it reports readable evidence.
    /// </summary>
    public bool EvidenceReadable { get; init; } = true;
    public string BeforeFallbackRoute { get; set; }
    public string AfterFallbackRoute { get; set; }
    public decimal? CapabilityWeight { get; set; }
    public decimal? SpeedWeight { get; set; }
    public decimal? CostWeight { get; set; }
    /// <summary>
    /// Get-only and starts empty, so it is never null and callers add candidates rather than assign
    /// a new list.
    /// </summary>
    public List<CoreScoutEvidenceCandidate> Candidates { get; } = [];
}

/// <summary>
/// Every score and measurement is nullable, so a candidate can be recorded with only some values
/// known.
/// </summary>
public sealed record CoreScoutEvidenceCandidate(
    string Route,
    decimal? TotalScore,
    decimal? CapabilityScore,
    decimal? SpeedScore,
    decimal? CostScore,
    string RejectionReason,
    decimal? RawCapabilityScore,
    decimal? EstimatedLatencyMs,
    decimal? EstimatedCostUsd,
    decimal? MeasuredReliability);

public sealed record CoreScoutPolicy(
    decimal? MonthlyCloudBudgetUsd,
    bool UsesCustomWeights,
    decimal CapabilityWeight,
    decimal SpeedWeight,
    decimal CostWeight);

public sealed class CoreScoutRecommendRequest
{
    public string Provider { get; set; }
    /// <summary>
    /// Defaults to an empty string, while Provider and Tier stay null when unset.
    /// </summary>
    public string FunctionType { get; set; } = "";
    public string Tier { get; set; }
    public bool LocalOnly { get; set; }
    public bool RequiresVision { get; set; }
    public bool RequiresToolUse { get; set; }
    public bool RequiresStructuredOutput { get; set; }
    public int? MinimumContextTokens { get; set; }
    public decimal? MaximumCostUsd { get; set; }
    public int? LatencyTargetMs { get; set; }
    public decimal? MinimumCapabilityScore { get; set; }
    /// <summary>
    /// Defaults to true, so a request must opt out explicitly; the other flags default to false.
    /// </summary>
    public bool Interactive { get; set; } = true;
    public bool RequireCurrentFunctionEvidence { get; set; }
}
