/*
 * Routing policy and its snapshots, the routing audit rows, Model Scout decisions, host control of
 * Model Scout, function preferences with their version token, and the receipts a survival set
 * hashes.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>User-tunable routing policy: cloud budget, Model Scout weights and connection preference.</summary>
public sealed record RoutingPolicy
{
    public decimal? MonthlyCloudBudgetUsd { get; init; }
    public bool UseCustomModelScoutWeights { get; init; }
    public decimal ModelScoutCapabilityWeight { get; init; } = 50m;
    public decimal ModelScoutSpeedWeight { get; init; } = 30m;
    public decimal ModelScoutCostWeight { get; init; } = 20m;
    public ModelScoutConnectionPreference PreferredModelConnection { get; init; } = ModelScoutConnectionPreference.SubscriptionFirst;
    public decimal? SubscriptionQuotaThreshold { get; init; }
    public decimal? UrgencyBoostMonthlyBudgetUsd { get; init; }
    public decimal BudgetPressureThreshold { get; init; } = 0.8m;
    public bool AllowUrgencyBoost { get; init; }
    public bool AllowMeteredPipelineFallback { get; init; }
    public decimal? MeteredPipelineDailyCapUsd { get; init; }

    public static RoutingPolicy Default { get; } = new();

    /// <summary>
    /// Makes a policy from storage or a caller safe to use: weights are clamped to 0..100 (custom
    /// weights that are all zero fall back to the defaults), a negative budget is dropped and the
    /// quota threshold is clamped to 0..1. A null policy gives <see cref="Default"/>.
    /// </summary>
    public static RoutingPolicy NormalizeUntrusted(RoutingPolicy? policy)
    {
        if (policy is null) return Default;
        var capability = Math.Clamp(policy.ModelScoutCapabilityWeight, 0m, 100m);
        var speed = Math.Clamp(policy.ModelScoutSpeedWeight, 0m, 100m);
        var cost = Math.Clamp(policy.ModelScoutCostWeight, 0m, 100m);
        var useCustom = policy.UseCustomModelScoutWeights && capability + speed + cost > 0m;
        return policy with
        {
            MonthlyCloudBudgetUsd = policy.MonthlyCloudBudgetUsd is < 0m ? null : policy.MonthlyCloudBudgetUsd,
            ModelScoutCapabilityWeight = useCustom ? capability : Default.ModelScoutCapabilityWeight,
            ModelScoutSpeedWeight = useCustom ? speed : Default.ModelScoutSpeedWeight,
            ModelScoutCostWeight = useCustom ? cost : Default.ModelScoutCostWeight,
            UseCustomModelScoutWeights = useCustom,
            PreferredModelConnection = Enum.IsDefined(policy.PreferredModelConnection)
                ? policy.PreferredModelConnection
                : Default.PreferredModelConnection,
            SubscriptionQuotaThreshold = policy.SubscriptionQuotaThreshold is { } threshold
                ? Math.Clamp(threshold, 0m, 1m)
                : null,
        };
    }
}

/// <summary>A stored policy and the revision it was written under.</summary>
public sealed record RoutingPolicySnapshot(RoutingPolicy Policy, string MutationRevision);

/// <summary>Outcome of a compare-and-set policy write; Current and Revision describe what is stored now.</summary>
public sealed record RoutingPolicyConditionalWriteResult(
    RoutingPolicyConditionalWriteStatus Status,
    RoutingPolicy Current,
    string Revision)
{
    public bool Applied => Status == RoutingPolicyConditionalWriteStatus.Applied;
}

/// <summary>Weights Model Scout ranks by.</summary>
public sealed record ModelScoutScoreWeights(decimal Capability, decimal Speed, decimal Cost);

/// <summary>Relative priors of a model from a catalog, used when no measurement exists.</summary>
public sealed record ModelScoutRoutingPrior(
    ModelScoutRelativeQualityPrior Quality,
    ModelScoutRelativeSpeedPrior Speed,
    ModelScoutRelativeCapacityEfficiencyPrior CapacityEfficiency,
    string? Source = null);

/// <summary>One ranked Model Scout candidate.</summary>
public sealed record ModelScoutRankedCandidate(
    ModelScoutCandidate Candidate,
    ModelScoutScoreBreakdown? Score,
    bool IsEligible,
    string? Reason = null);

/// <summary>Model Scout's answer to one recommendation request.</summary>
public sealed record ModelScoutRecommendationDecision
{
    public ModelScoutRecommendationRequest Request { get; init; } = null!;
    public ModelScoutRankedCandidate? Selected { get; init; }
    public IReadOnlyList<ModelScoutRankedCandidate> Ranked { get; init; } = [];

    /// <summary>The ranked candidates, under the name some callers use.</summary>
    public IReadOnlyList<ModelScoutRankedCandidate> Candidates => Ranked;
    public string Reason { get; init; } = "";
    public string? AuditCorrelationId { get; init; }
    public ModelScoutRecommendationFailure Failure { get; init; }
}

/// <summary>One append-only routing audit row.</summary>
public sealed record LlmRoutingAuditEntry
{
    public string AuditId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime OccurredAtUtc { get; init; } = DateTime.UtcNow;
    public string EventKind { get; init; } = "";
    public string Actor { get; init; } = "";
    public string Trigger { get; init; } = "";
    public string FunctionType { get; init; } = "";
    public string? BeforeProvider { get; init; }
    public string? BeforeModel { get; init; }
    public string? AfterProvider { get; init; }
    public string? AfterModel { get; init; }
    public string? FallbackProvider { get; init; }
    public string? FallbackModel { get; init; }
    public string? AdvisorOrPolicy { get; init; }
    public string Reason { get; init; } = "";
    public string? Context { get; init; }
    public string? EvidenceJson { get; init; }
    public string? BenchmarkSuiteSha256 { get; init; }
    public string? PromptSha256 { get; init; }
    public string? BenchmarkPromptSha256 { get; init; }
    public bool IsUserOverride { get; init; }
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public string? CorrelationId { get; init; }
    public string? SessionId { get; init; }
    public string? TurnId { get; init; }
}

/// <summary>Filter of an audit query; unset fields do not filter. Newest rows come first.</summary>
public sealed record LlmRoutingAuditQuery
{
    public int Limit { get; init; } = 50;
    public string? AuditId { get; init; }
    public string? CorrelationId { get; init; }
    public string? SessionId { get; init; }
    public string? TurnId { get; init; }
    public string? FunctionType { get; init; }

    /// <summary>Any of these function types; used with or instead of <see cref="FunctionType"/>.</summary>
    public IReadOnlyList<string>? FunctionTypes { get; init; }
    public string? EventKind { get; init; }
}

/// <summary>The route a profile currently runs on, as the host reports it.</summary>
public sealed record ModelScoutHostProfileRoute(string? ProfileName, string? Provider, string? Model, string? Mode);

public sealed record ModelScoutHostControlStatus(
    bool Available,
    string? Message,
    bool? AutomaticManagementEnabled = null,
    ModelScoutHostProfileRoute? CurrentProfileRoute = null)
{
    public string? AvailabilityMessage => Message;
}

/// <summary>Correlation of one approved host control with its audit intent.</summary>
public sealed record ModelScoutHostControlContext(string CorrelationId, string IntentAuditId, string? SessionId, string? TurnId);

public sealed record ModelScoutHostOptimizeRequest(string FunctionType);

public sealed record ModelScoutHostBenchmarkRequest(string FunctionType, string Provider, string Model, bool AllowMeteredProvider);

public sealed record ModelScoutHostRecoveryRequest(string FunctionType);

/// <summary>What a host control did; the route fields describe the change when one was made.</summary>
public sealed record ModelScoutHostControlResult(
    bool Success,
    string? Message,
    string? BeforeProvider = null,
    string? BeforeModel = null,
    string? AfterProvider = null,
    string? AfterModel = null,
    string? FallbackProvider = null,
    string? FallbackModel = null,
    ModelScoutHostControlOutcome Outcome = ModelScoutHostControlOutcome.NotApplied)
{
    public bool Applied => Success && Outcome is ModelScoutHostControlOutcome.Completed
        or ModelScoutHostControlOutcome.Accepted or ModelScoutHostControlOutcome.Queued;
}

/// <summary>The user's routing choice for one function type.</summary>
public sealed class LlmFunctionPreference
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FunctionType { get; set; } = "";
    public string? PreferredProvider { get; set; }
    public string? PreferredModel { get; set; }
    public string? FallbackProvider { get; set; }
    public string? FallbackModel { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool RequiresVision { get; set; }
    public DateTime? PinnedByUserAt { get; set; }
    public string? MutationRevision { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public string? AuditCorrelationId { get; set; }
    public string? KnownGoodProvider { get; set; }
    public string? KnownGoodModel { get; set; }
    public DateTime? KnownGoodConfirmedAt { get; set; }
}

/// <summary>
/// The exact state of one function preference, or its absence. Two versions are equal when every
/// field is equal; Token is a SHA-256 over all of them, so a compare-and-set can detect any change.
/// </summary>
public sealed record FunctionPreferenceVersion
{
    public bool Exists { get; init; }
    public string FunctionType { get; init; } = "";
    public string? PreferredProvider { get; init; }
    public string? PreferredModel { get; init; }
    public string? FallbackProvider { get; init; }
    public string? FallbackModel { get; init; }
    public bool IsEnabled { get; init; }
    public bool RequiresVision { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public string? UpdatedBy { get; init; }
    public string? MutationRevision { get; init; }
    public DateTime? PinnedByUserAt { get; init; }

    public string Token => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001f',
        Exists, FunctionType, PreferredProvider, PreferredModel, FallbackProvider, FallbackModel, IsEnabled,
        RequiresVision, UpdatedAt?.Ticks, UpdatedBy, MutationRevision, PinnedByUserAt?.Ticks)))).ToLowerInvariant();

    public static FunctionPreferenceVersion Absent(string functionType) => new() { FunctionType = functionType };

    public static FunctionPreferenceVersion FromPreference(LlmFunctionPreference preference)
    {
        ArgumentNullException.ThrowIfNull(preference);
        return new FunctionPreferenceVersion
        {
            Exists = true,
            FunctionType = preference.FunctionType,
            PreferredProvider = preference.PreferredProvider,
            PreferredModel = preference.PreferredModel,
            FallbackProvider = preference.FallbackProvider,
            FallbackModel = preference.FallbackModel,
            IsEnabled = preference.IsEnabled,
            RequiresVision = preference.RequiresVision,
            UpdatedAt = preference.UpdatedAt,
            UpdatedBy = preference.UpdatedBy,
            MutationRevision = preference.MutationRevision,
            PinnedByUserAt = preference.PinnedByUserAt,
        };
    }

    /// <summary>The version of <paramref name="preference"/>, or absence under the function type when it is null.</summary>
    public static FunctionPreferenceVersion Capture(string functionType, LlmFunctionPreference? preference)
        => preference is null ? Absent(functionType) : FromPreference(preference);
}

/// <summary>The Model Scout ranking evidence a survival route was chosen on.</summary>
public sealed record ModelScoutDecisionRouteReceipt
{
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public decimal Total { get; init; }
    public decimal Capability { get; init; }
    public decimal Speed { get; init; }
    public decimal Cost { get; init; }
    public decimal Reliability { get; init; }
    public decimal EvidenceConfidence { get; init; }
    public decimal CapabilityScore { get; init; }
    public int? EstimatedLatencyMs { get; init; }
    public decimal? EstimatedCostUsd { get; init; }
    public decimal? ReliabilityScore { get; init; }
    public ModelScoutCapabilityEvidenceKind CapabilityProvenance { get; init; }
    public string EvidenceSource { get; init; } = "";
    public bool Eligible { get; init; }
    public string Reason { get; init; } = "";
    public string EvidenceVersion { get; init; } = "";
    public ModelScoutRoutingPrior? RoutingPrior { get; init; }
}

/// <summary>What Model Scout decided at run time: the selected route's evidence and its function proof.</summary>
public sealed record ModelScoutRuntimeDecisionReceipt(
    ModelScoutDecisionRouteReceipt Selected,
    ModelScoutFunctionEvidenceReceipt? FunctionEvidence = null,
    string? AuditCorrelationId = null);

/// <summary>A measured or cleared function benchmark proof for one route.</summary>
public sealed record ModelScoutFunctionEvidenceReceipt
{
    public string FunctionType { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string Source { get; init; } = "";
    public string ProofIdentitySha256 { get; init; } = "";
    public string SuiteSha256 { get; init; } = "";
    public DateTime EvaluatedAtUtc { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public double WeightedScore { get; init; }
    public double PassRate { get; init; }
    public int CriticalFailures { get; init; }
    public int ParseFailures { get; init; }
    public int CaseCount { get; init; }
    public string ProvenanceKind { get; init; } = "";
    public bool OperatorCleared { get; init; }
    public string HardwareBucket { get; init; } = "";
    public string ClearanceTier { get; init; } = "";
    public string BundleVersion { get; init; } = "";
    public string ExecutionContractId { get; init; } = "";
    public string RuntimeVersion { get; init; } = "";
    public string ExecutionRuntimeIdentity { get; init; } = "";
    public string EvidenceScope { get; init; } = "";
    public string SourceFunctionType { get; init; } = "";
    public string QualificationProtocolVersion { get; init; } = "";
    public string ProviderPackIdentity { get; init; } = "";
    public string RouteKind { get; init; } = "";
    public string SourceSuiteVersion { get; init; } = "";
    public string PromptSha256 { get; init; } = "";
    public string ExecutableBundleSha256 { get; init; } = "";
    public string EvaluatorVersion { get; init; } = "";
    public string RequiredSettingsSha256 { get; init; } = "";
    public int ExpectedCaseCount { get; init; }
    public int ProviderFailures { get; init; }
    public int FallbackCaseCount { get; init; }
}
