namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// The route chosen for one call: provider and model, the optional fallback, why it was chosen and
/// the capability envelope it was admitted under. Copies are made with <c>with</c>.
/// </summary>
public sealed record LlmModelSelection
{
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string? FunctionType { get; init; }
    public string? Reason { get; init; }
    public string? Strategy { get; init; }
    public string? WorkloadClass { get; init; }
    public LlmCallContext? Context { get; init; }

    /// <summary>True when no stored preference or override named the route.</summary>
    public bool IsDefault { get; init; }
    public bool IsUserPinned { get; init; }
    public bool IsAdequate { get; init; } = true;
    public bool SelectedByLaneRouter { get; init; }
    public bool AllowPreferenceMaterialization { get; set; }
    public IReadOnlyList<string> Blockers { get; init; } = [];

    /// <summary>The key to send, when the router already resolved it.</summary>
    public string? ApiKey { get; init; }
    public IDictionary<string, object>? ExecutionSettings { get; init; }

    public string? FallbackProvider { get; init; }
    public string? FallbackModel { get; init; }

    public decimal? MinimumCapabilityScore { get; init; }
    public ModelScoutTier? RequiredTier { get; init; }
    public bool RequireMeasuredCapabilityScore { get; init; }
    public bool? RequireCurrentFunctionEvidence { get; init; }
    public bool BlockWeakerPolicyFallback { get; init; }

    public decimal? CapabilityScore { get; init; }
    public ModelScoutCapabilityEvidenceKind? CapabilityEvidenceKind { get; init; }
    /// <summary>
    /// The capability facts below may be narrowed after selection by fresh evidence from the
    /// serving endpoint; null means unknown.
    /// </summary>
    public string? CapabilityEvidenceSource { get; set; }
    public int? MaxContextTokens { get; set; }
    public bool? SupportsToolUse { get; set; }
    public bool? SupportsStructuredOutput { get; set; }
    public string? AuditCorrelationId { get; set; }
    public ModelScoutRuntimeDecisionReceipt? ModelScoutDecisionReceipt { get; init; }

    public decimal? FallbackCapabilityScore { get; init; }
    public ModelScoutCapabilityEvidenceKind? FallbackCapabilityEvidenceKind { get; init; }
    public string? FallbackCapabilityEvidenceSource { get; init; }
    public int? FallbackMaxContextTokens { get; init; }
    public bool? FallbackSupportsToolUse { get; init; }
    public bool? FallbackSupportsStructuredOutput { get; init; }
    public string? FallbackAuditCorrelationId { get; init; }
    public ModelScoutRuntimeDecisionReceipt? FallbackModelScoutDecisionReceipt { get; init; }

    public string? ExecutionAdmissionPrompt { get; set; }
    public DateTime? AdmittedAtUtc { get; init; }
    public DateTime? LaneAdmissionExpiresAtUtc { get; init; }
    public LlmRouteAdmissionReceipt? ValidatedAdmissionReceipt { get; init; }
    public ModelScoutConstraintAdmission? ModelScoutConstraintAdmission { get; init; }
    public LlmImagePriceQuote? ImagePriceQuote { get; init; }

    /// <summary>Execution slot the router holds for this route until the call ends.</summary>
    public SemaphoreSlim? ProviderExecutionLimiter { get; init; }
    public IDisposable? ProviderExecutionCapacity { get; init; }
    public string? ProviderExecutionCapacityScope { get; init; }
}
