/*
 * Defines the inputs and outputs of a model recommendation. A recommendation request carries the
 * caller's needs, limits and audit settings. Each model on offer is described by a candidate
 * object that holds measured evidence. A candidate can carry measurements for each effort level,
 * stored in a dictionary. The result of ranking one candidate is recorded as a score breakdown
 * record. The types share no mutable state, and only WithFunctionPerformance produces a changed
 * candidate, which it does by copying.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Request for an intelligent model recommendation across local and subscription-backed inventory.
/// </summary>
public sealed class ModelScoutRecommendationRequest
{
    /// <summary>
    /// The lifecycle caller's own complete model-selection request. ModelScout receives its warm-route,
    /// live inventory, Identity, eligibility and audit intent intact and does not discard contradictions
    /// by rebuilding one flattened recommendation request. The legacy flattened members below remain as
    /// fail-closed caller overrides until every lifecycle route owner supplies this value directly.
    /// </summary>
    public LlmModelRequest? ModelRequest { get; init; }

    /// <summary>Connection list/search UI preference. This is intentionally separate from the lifecycle Function.</summary>
    public ModelScoutConnectionPreference? PreferredModelConnection { get; init; }

    /// <summary>
    /// The required modifier makes object initializers fail to compile without this value. It also
    /// makes System.Text.Json throw when deserializing a payload that lacks it.
    /// </summary>
    public required string FunctionType { get; init; }
    /// <summary>
    /// A request that omits Tier is treated as Balanced rather than as the enum's zero member.
    /// </summary>
    public ModelScoutTier Tier { get; init; } = ModelScoutTier.Balanced;

    /// <summary>Provider preference. Empty means allow all providers.</summary>
    public string? Provider { get; init; }

    /// <summary>Exact model preference. When provided, ModelScout returns fallbacks for this model.</summary>
    public string? ExactModel { get; init; }

    /// <summary>
    /// Providers eligible for this request. This is required for
    /// scoping during async HITL deferred-explosion modal construction and top-bar model switching so recommendations
    /// don't include models the user's current role doesn't have.
    /// </summary>
    public IReadOnlyList<string>? AllowedProviders { get; init; }

    /// <summary>
    /// PrivacyClass defaults to CloudOk, so a request must opt into stricter privacy explicitly.
    /// Interactivity, Workload and Demand have no initializer, so when unset they hold the zero
    /// member of their enums.
    /// </summary>
    public LlmPrivacyClass PrivacyClass { get; init; } = LlmPrivacyClass.CloudOk;
    public LlmInteractivity Interactivity { get; init; }
    public LlmWorkloadKind Workload { get; init; }
    public LlmTaskDemand Demand { get; init; }
    /// <summary>
    /// Null leaves the subscription quota threshold unset, which is distinct from a threshold of
    /// zero.
    /// </summary>
    public decimal? SubscriptionQuotaThreshold { get; init; }

    /// <summary>User-requested reasoning effort override, such as low, medium, high, xhigh, or max.</summary>
    public string? RequestedReasoningEffort { get; init; }

    /// <summary>True when the request must be routed to a provider/model whose ModelScout evidence says it can read image inputs.</summary>
    public bool RequiresVision { get; init; }

    /// <summary>True when the request must be routed to a provider/model whose ModelScout evidence says it can use callable tools.</summary>
    public bool RequiresToolUse { get; init; }

    /// <summary>True when the recommendation must return model evidence for a structured output/schema workflow.</summary>
    public bool RequiresStructuredOutput { get; init; }

    /// <summary>
    /// True only when a deterministic repair/validation path exists outside the selected model.
    /// Without that recovery path, unmeasured text capability remains an availability constraint,
    /// but fluent/thin output evidence is insufficient for serving or function promotion.
    /// </summary>
    public bool StructuredOutputRepairAvailable { get; init; }

    /// <summary>Minimum context window required by the caller. Candidates below this are usable only as last-resort fallbacks.</summary>
    public int? MinimumContextTokens { get; init; }

    /// <summary>Structural input-token estimate used to compare provider/model pricing before the first prompt exists.</summary>
    public int EstimatedInputTokens { get; init; } = 1000;

    /// <summary>Structural output-token estimate used to compare provider/model pricing before the first prompt exists.</summary>
    public int EstimatedOutputTokens { get; init; } = 500;

    /// <summary>Maximum public per-1K estimated cost a candidate may have before it is rejected by the serving/HITL gate.</summary>
    public decimal? MaximumEstimatedCostUsd { get; init; }

    /// <summary>Target latency for this request. Unknown latency is neutral and never equals an observed-slow severity.</summary>
    public int? LatencyTargetMs { get; init; }

    /// <summary>
    /// Caller floor for the reasoning/capability component. Native chat providers return the inventory
    /// without per-model capability evidence; ModelScout does not mistake that for low capability.
    /// </summary>
    public decimal? MinimumCapabilityScore { get; init; }

    /// <summary>
    /// True for measured-only routing where unmeasured inventory must not be selected by prior or
    /// neutral normalized score. Pathway-page connection search remains inclusive and leaves this false.
    /// </summary>
    public bool RequireMeasuredCapabilityScore { get; init; }

    /// <summary>Minimum reliability per evidence class. Local is permissive; public routes are not.</summary>
    public decimal MinimumReliabilityScore { get; init; } = 0.50m;

    /// <summary>Optional explicit scoring weights. Normalized before ranking.</summary>
    public ModelScoutScoreWeights? Weights { get; init; }

    /// <summary>
    /// Audit persistence is on by default. AuditSessionId and AuditTurnId may still be null while
    /// PersistAudit is true, because nothing here ties them together.
    /// </summary>
    public bool PersistAudit { get; init; } = true;
    public string? AuditSessionId { get; init; }
    public string? AuditTurnId { get; init; }

    /// <summary>
    /// Optional progress callback invoked as the live serving inventory assembles. Parameters are
    /// (phaseIndex 0..5, totalPhaseCount). Live-discovery is expected to take seconds on uncached runs
    /// (local-registry aggregation, org-catalog enrichment, and provider reachability checks can each cost
    /// up to a few seconds wall-clock); surfacing this lets first-turn UX show incremental progress
    /// instead of blocking in silence. Null disables reporting (the default for all non-UI consumers).
    /// NOT serializable over gateway boundaries — this is an in-process UI reporting hook only.
    /// </summary>
    [JsonIgnore]
    public Action<ModelScoutProgress, int?>? Progress { get; init; }

    /// <summary>
    /// History preview, retry and verification are measurement surfaces, not permission to serve the
    /// selected function. When true, a stale ledger summary is compared to fresh current-scope truth;
    /// every changed route discards its old measurement and finishes through the ordinary governed path.
    /// </summary>
    public bool RequireCurrentFunctionEvidence { get; init; }

    /// <summary>
    /// Natural Catalog/Connection discovery may stream exact route measurements as it learns the
    /// concrete candidates, but recovery must not also rebuild/fingerprint the whole provider corpus.
    /// A navigation continuation still requires current catalog truth.
    /// </summary>
    public bool MaintainCurrentFunctionEvidenceRecovery { get; init; }

    /// <summary>
    /// True only for renderer-owned navigation continuation. Lifecycle routing never turns unavailable
    /// ambient Local into a side-effecting startup; callers must emit an exact start/load activity first.
    /// </summary>
    public bool AllowLiveInventoryRefresh { get; init; }

    /// <summary>
    /// Live inventory is serving truth, not only durable Catalog material. Governed callers may extend
    /// its bounded in-memory retention, but still cannot request or apply inventory for any other row.
    /// </summary>
    public bool MaintainServingInventory { get; init; }

    /// <summary>
    /// Caller-supplied continuity hint for speech/latency UI: the provider/model the surrounding turn
    /// is already routed through. Zero is neutral. A positive value ranks the exact provider/model
    /// above cheaper interchangeable routes so a successful explicit switch can be reused immediately.
    /// </summary>
    public ModelScoutWarmRoute? WarmRoute { get; init; }
}

/// <summary>
/// As a positional record, a warm route compares by value across all four members. Two routes to
/// the same provider and model therefore differ if their cached-token counts or timestamps differ.
/// A cached-token count of zero is the neutral hint that the request describes.
/// </summary>
public sealed record ModelScoutWarmRoute(
    string Provider,
    string Model,
    int EstimatedCachedInputTokens = 0,
    DateTimeOffset? WarmedAtUtc = null);

/// <summary>
/// All members are init-only, so a candidate does not change after construction except through the
/// copy made by WithFunctionPerformance. IsAvailable and IsEvidenceCurrent default to true, so a
/// candidate built without them counts as available with current evidence.
/// </summary>
public sealed class ModelScoutCandidate
{
    /// <summary>
    /// An init accessor cannot be called after construction. This private backing field lets
    /// WithFunctionPerformance set the performance on a clone.
    /// </summary>
    private ModelScoutFunctionPerformance? _functionPerformance;

    public required string Provider { get; init; }
    public required string Model { get; init; }
    /// <summary>
    /// CapabilityScore is not nullable and defaults to 0. Whether that zero was measured or merely
    /// unset is recorded only by CapabilityEvidenceKind.
    /// </summary>
    public decimal CapabilityScore { get; init; }
    public ModelScoutCapabilityEvidenceKind CapabilityEvidenceKind { get; init; }
    /// <summary>
    /// Null in these latency, speed and cost members means the value is unknown, which is kept
    /// apart from zero.
    /// </summary>
    public decimal? LatencySampleOutputTokens { get; init; }
    public decimal? EstimatedLatencyMs { get; init; }
    public decimal? TokensPerSecond { get; init; }
    public decimal? EstimatedCostUsd { get; init; }
    public decimal? InputCostPer1K { get; init; }
    public decimal? OutputCostPer1K { get; init; }
    /// <summary>
    /// ReliabilityScore and ReliabilitySampleCount are separate nullable values. A score may be
    /// present without a sample count, and the reverse.
    /// </summary>
    public decimal? ReliabilityScore { get; init; }
    public int? ReliabilitySampleCount { get; init; }
    public bool IsAvailable { get; init; } = true;
    public bool IsLocal { get; init; }
    /// <summary>
    /// IsActiveLocalModel is tri-state and independent of IsLocal. Null means activity is unknown,
    /// even for a local candidate.
    /// </summary>
    public bool? IsActiveLocalModel { get; init; }
    public bool IsSubscription { get; init; }
    /// <summary>
    /// These capability flags are nullable. Null means no evidence either way, which is not the
    /// same as false for vision, tool use or structured output.
    /// </summary>
    public bool? SupportsVision { get; init; }
    public bool? SupportsToolUse { get; init; }
    public bool? SupportsStructuredOutput { get; init; }
    /// <summary>
    /// MaxGrowableContextTokens is stored separately from MaxContextTokens. Either may be null
    /// without the other.
    /// </summary>
    public int? MaxContextTokens { get; init; }
    public int? MaxGrowableContextTokens { get; init; }
    public string? CapabilityEvidenceSource { get; init; }
    public string? EvidenceFunctionType { get; init; }
    public string? EvidenceSource { get; init; }
    public string? EvidenceVersion { get; init; }
    public DateTime? EvidenceTimestampUtc { get; init; }
    public DateTime? EvidenceExpiresAtUtc { get; init; }
    public bool IsEvidenceCurrent { get; init; } = true;
    public ModelScoutRoutingPrior? RoutingPrior { get; init; }
    public ModelScoutFunctionEvidenceReceipt? FunctionEvidence { get; init; }
    public ModelScoutFunctionPerformance? FunctionPerformance
    {
        get => _functionPerformance;
        init => _functionPerformance = value;
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy and leaves the original candidate unchanged. Reference
    /// members such as RoutingPrior, FunctionEvidence and the EffortVariants dictionary are shared
    /// between the original and the copy. Passing null clears the performance on the copy only. For
    /// example, applying this twice to one source yields two candidates that share one
    /// EffortVariants instance.
    /// </summary>
    public ModelScoutCandidate WithFunctionPerformance(ModelScoutFunctionPerformance? performance)
    {
        var result = (ModelScoutCandidate)MemberwiseClone();
        result._functionPerformance = performance;
        return result;
    }

    /// <summary>
    /// ReasoningEffort is a free-form string with no validation here. Nothing in this type ties it
    /// to an EffortVariants key.
    /// </summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>
    /// Effort-specific measured latency, speed, pricing and capability projected from a governed
    /// route's observation ledger. This is the concrete selected route's variance:
    /// a candidate-level aggregate mean is wrong when the caller asks about medium but High carries
    /// different latency. Empty means no per-effort evidence was available; summary-level evidence
    /// applies uniformly. Never fabricated.
    /// </summary>
    public IReadOnlyDictionary<string, ModelScoutEffortVariantEvidence>? EffortVariants { get; init; }
}

/// <summary>
/// Each variant repeats its Effort inside the record, so a value stays identifiable when read
/// outside the dictionary. All measurements default to null, meaning not measured. IsEstimated
/// defaults to false.
/// </summary>
public sealed record ModelScoutEffortVariantEvidence(
    string Effort,
    decimal? CapabilityScore = null,
    decimal? EstimatedLatencyMs = null,
    decimal? LatencySampleOutputTokens = null,
    decimal? TokensPerSecond = null,
    decimal? EstimatedCostUsd = null,
    decimal? ReasoningOutputMultiplier = null,
    bool IsEstimated = false);

/// <summary>
/// Total is stored as its own value rather than computed from the components here. A breakdown
/// therefore records whatever total ranking produced alongside the component scores and
/// AppliedWeights. AppliedRoutingPrior stays null when no prior was applied.
/// </summary>
public sealed record ModelScoutScoreBreakdown(
    decimal Capability,
    decimal Speed,
    decimal Cost,
    decimal Reliability,
    decimal EvidenceConfidence,
    decimal Total,
    ModelScoutScoreWeights AppliedWeights,
    ModelScoutRoutingPrior? AppliedRoutingPrior = null);
