/*
 * Records and small interfaces the routing contracts name: call context and task demand, route
 * advice and governor decisions, usage and cost rows, catalog and pricing rows, host control of
 * Model Scout, routing policy, calibration, and the receipts a route survival set hashes.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>How a model call is made: who waits for it, its privacy class and urgency.</summary>
public sealed record LlmCallContext(LlmInteractivity Interactivity, LlmPrivacyClass PrivacyClass = LlmPrivacyClass.Unspecified)
{
    public LlmUrgency Urgency { get; init; }
    public LlmWorkloadKind Workload { get; init; }
    public int? LatencyBudgetMs { get; init; }

    /// <summary>The token and spend ceiling of the call, or null when it has none.</summary>
    public LlmCostEnvelope? Cost { get; init; }

    public static LlmCallContext Interactive { get; } = new(LlmInteractivity.UserWaiting);
    public static LlmCallContext Background { get; } = new(LlmInteractivity.Background);
}

/// <summary>What a task needs from a model, accumulated from several sources.</summary>
public sealed record LlmTaskDemand
{
    public LlmTaskComplexity Complexity { get; init; }
    public LlmWorkSurface Surface { get; init; }
    public int? IrreducibleInputTokens { get; init; }
    public int? ExpectedToolResultTokens { get; init; }
    public IReadOnlyList<string> Signals { get; init; } = [];
    public LlmTaskPurpose Purpose { get; init; }

    /// <summary>
    /// Combines two demands: the higher complexity, the first specified surface, the larger token
    /// figures and the union of signals. Either side may be null.
    /// </summary>
    public static LlmTaskDemand? Merge(LlmTaskDemand? first, LlmTaskDemand? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        return new LlmTaskDemand
        {
            Complexity = (LlmTaskComplexity)Math.Max((int)first.Complexity, (int)second.Complexity),
            Surface = first.Surface != LlmWorkSurface.Unspecified ? first.Surface : second.Surface,
            Purpose = first.Purpose != LlmTaskPurpose.Unspecified ? first.Purpose : second.Purpose,
            IrreducibleInputTokens = Max(first.IrreducibleInputTokens, second.IrreducibleInputTokens),
            ExpectedToolResultTokens = Max(first.ExpectedToolResultTokens, second.ExpectedToolResultTokens),
            Signals = first.Signals.Concat(second.Signals).Distinct(StringComparer.Ordinal).ToArray(),
        };
    }

    private static int? Max(int? a, int? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
}

/// <summary>An explicit model request carried by a turn or session.</summary>
public sealed record LlmModelRequest
{
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public LlmReasoningMode Reasoning { get; init; }

    /// <summary>Models the caller prefers, most preferred first.</summary>
    public IReadOnlyList<string> PreferredModels { get; init; } = [];

    /// <summary>A copy whose preferred-model list no longer shares storage with the caller's.</summary>
    public LlmModelRequest Snapshot() => this with { PreferredModels = [.. PreferredModels ?? []] };
}

/// <summary>Generation settings a caller asks a provider to honour.</summary>
public sealed record LlmGenerationParameters
{
    public LlmReasoningMode Reasoning { get; init; }
    public bool Stream { get; init; }
    public LlmStructuredOutputMode StructuredOutput { get; init; }
    public int? MaxOutputTokens { get; init; }
    public double? Temperature { get; init; }
}

/// <summary>How one requested generation parameter was handled by a provider.</summary>
public sealed record LlmExecutionParameterDiagnostic(
    string Parameter,
    LlmExecutionParameterDisposition Disposition,
    string? Reason = null);

/// <summary>Budget pressure the governor weighs; Unconstrained when no source is configured.</summary>
public sealed record BudgetPressureSnapshot
{
    public decimal? MonthlyBudgetUsd { get; init; }
    public decimal MonthToDateUsd { get; init; }

    /// <summary>The share of the monthly budget spent so far, or null without a budget.</summary>
    public decimal? BurnFraction => MonthlyBudgetUsd is > 0m ? MonthToDateUsd / MonthlyBudgetUsd.Value : null;

    /// <summary>This month's spend if it goes on at the rate so far.</summary>
    public decimal? ProjectedMonthUsd { get; init; }

    public static BudgetPressureSnapshot Unconstrained { get; } = new();
}

/// <summary>Whether the user is active on this machine, and on what power source.</summary>
public sealed record SystemActivitySnapshot(bool UserActive, PowerSource PowerSource = PowerSource.Unknown)
{
    public static SystemActivitySnapshot Active() => new(true);
}

/// <summary>Everything a route advisor may consider for one call.</summary>
public sealed record LlmRouteAdvisorContext
{
    public bool ConstraintsOnly { get; init; }
    public string FunctionType { get; init; } = "";
    public LlmCallContext? CallContext { get; init; }
    public LlmFunctionPreference? CurrentPreference { get; init; }
    public string? PromptText { get; init; }
    public string? UserRequestText { get; init; }
    public IReadOnlyList<string> AvailableToolIds { get; init; } = [];
    public IReadOnlyList<string> CompletedToolIds { get; init; } = [];
    public string? TurnId { get; init; }
    public string? SessionId { get; init; }
    public LlmTaskDemand? TaskDemand { get; init; }
    public bool RequiresVision { get; init; }
    public bool RequiresToolUse { get; init; }
    public bool RequiresStructuredOutput { get; init; }
    public bool StructuredOutputRepairAvailable { get; init; }
    public int? MinimumContextTokens { get; init; }
    public int PromptTokenEstimate { get; init; }
    public int? EstimatedOutputTokens { get; init; }
    public SystemActivitySnapshot? SystemActivity { get; init; }
    public RoutingPolicy Policy { get; init; } = RoutingPolicy.Default;
    public BudgetPressureSnapshot BudgetPressure { get; init; } = BudgetPressureSnapshot.Unconstrained;
}

/// <summary>A route an advisor recommends, or (with empty provider and model) only constraints on routing.</summary>
public sealed record LlmRouteAdvisorRecommendation
{
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public bool PersistPreference { get; init; }
    public decimal? MinimumCapabilityScore { get; init; }
    public ModelScoutTier? RequiredTier { get; init; }
    public bool RequireMeasuredCapabilityScore { get; init; }
    public bool RequireCurrentFunctionEvidence { get; init; }
    public bool BlockWeakerPolicyFallback { get; init; }
    public bool RequiresVision { get; init; }
    public string? Reason { get; init; }

    /// <summary>Lets a successful bootstrap run be kept as the function's preference even when PersistPreference is false.</summary>
    public bool AllowSuccessfulBootstrapMaterialization { get; init; }
}

/// <summary>One advisor's recommendation as weighed by the governor.</summary>
public sealed record LlmRoutingGovernorCandidate(
    string AdvisorName,
    LlmRoutePolicyKind PolicyKind,
    int Priority,
    LlmRouteAdvisorRecommendation Recommendation);

/// <summary>The governor's decision: the winning advisor, its recommendation and all candidates.</summary>
public sealed record LlmRoutingGovernorDecision
{
    public string? AdvisorName { get; init; }
    public LlmRoutePolicyKind PolicyKind { get; init; }
    public int Priority { get; init; }
    public LlmRouteAdvisorRecommendation? Recommendation { get; init; }
    public IReadOnlyList<LlmRoutingGovernorCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<LlmRoutingGovernorEvaluation> Evaluations { get; init; } = [];
}

/// <summary>What one advisor answered when the governor asked it.</summary>
public sealed record LlmRoutingGovernorEvaluation(
    string AdvisorName,
    LlmRoutePolicyKind PolicyKind,
    int Priority,
    bool Recommended,
    string? Provider = null,
    string? Model = null,
    bool PersistPreference = false,
    string? Reason = null,
    string? ErrorMessage = null);

/// <summary>Thrown when routing refuses every candidate; the message is shown to the owner.</summary>
public sealed class LlmRouteSelectionBlockedException : InvalidOperationException
{
    public LlmRouteSelectionBlockedException(string message) : base(message) { }

    public LlmRouteSelectionBlockedException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Provider-wide availability memory that route cooldowns extend.</summary>
public interface ILlmProviderCooldownTracker
{
    bool IsAvailable(string providerName);
}

/// <summary>A provider whose tool-use calls report their context window.</summary>
public interface IToolUseContextWindowSource
{
    /// <summary>The context window the provider serves for <paramref name="model"/>, or null when unknown.</summary>
    Task<int?> GetContextWindowTokensAsync(string model, CancellationToken ct = default);
}

/// <summary>Named routing function types.</summary>
public enum LlmRoutingFunctionType
{
    AgentChat
}

/// <summary>A live source of user interjections for a running turn.</summary>
public interface IChatSteeringSource
{
    bool TryTake(out ChatSteeringUpdate update);

    ValueTask WaitForUpdateAsync(CancellationToken ct);
}

/// <summary>One user interjection taken from a steering source.</summary>
public sealed record ChatSteeringUpdate(string Id, string Text);

/// <summary>How a steering interjection reached the model.</summary>
public enum ChatSteeringDelivery
{
    Delivered,
    Deferred,
    Rejected
}

/// <summary>Alert raised to operators when routing degrades.</summary>
public sealed record LlmOperationalAlert
{
    public string FunctionType { get; init; } = "";
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string Reason { get; init; } = "";
    public string Summary { get; init; } = "";
    public LlmInteractivity Interactivity { get; init; }
    public LlmOperationalAlertSeverity Severity { get; init; }
    public bool RequiresVision { get; init; }
}

/// <summary>Notice for a turn that ran on a weaker route than the preferred one.</summary>
public sealed record LlmDegradedRouteNotice(string Provider, string Model, string Reason);

/// <summary>What a model is known to support.</summary>
public sealed record LlmModelCapability(string Provider, string Model, bool SupportsVision, bool SupportsFunctionCalling = false, int? ContextTokens = null);

/// <summary>Outcome of validating a route admission receipt.</summary>
public sealed record LlmRouteAdmissionValidation(bool Valid, string? Reason = null);

/// <summary>Load on the routes right now, used to weigh Model Scout choices.</summary>
public sealed record ModelScoutRouteLoadContext(IReadOnlyDictionary<string, int> ActiveCallsByRoute)
{
    public static ModelScoutRouteLoadContext Empty { get; } = new(new Dictionary<string, int>());
}

/// <summary>A champion answer kept for A/B judging.</summary>
public sealed record AbTestChampionSample(string Prompt, string Response, string Provider, string Model);

/// <summary>A model's catalog of a provider, or why it could not be read.</summary>
public sealed record LlmModelCatalog(IReadOnlyList<string> Models, string Source)
{
    public IReadOnlyList<LlmCatalogModel> Details { get; init; } = [];
    public string? UnavailableReason { get; init; }

    /// <summary>Reasoning efforts per model id (ignoring case), for the models whose details list any.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ReasoningEfforts =>
        (Details ?? []).Where(d => d.ReasoningEfforts is { Count: > 0 })
            .DistinctBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(d => d.Id, d => d.ReasoningEfforts, StringComparer.OrdinalIgnoreCase);
}

/// <summary>A cloud model a pricing discovery source found enabled.</summary>
public sealed record DiscoveredProviderModel(string Provider, string Model);

/// <summary>Per-million-token prices of one model.</summary>
public sealed record ModelPricingRecord(
    string Provider,
    string Model,
    decimal InputPricePerMillionUsd,
    decimal OutputPricePerMillionUsd,
    DateTime UpdatedAtUtc);

/// <summary>Request to re-weigh routing from observed performance.</summary>
public sealed record LlmRoutingOptimizationRequest(string? FunctionType = null, bool Apply = false);

public sealed record LlmRoutingOptimizationResult(bool Succeeded, int ChangedPreferences, string Summary);

/// <summary>Request to check that a local model honours a JSON contract.</summary>
public sealed record LocalLlmCompatibilityProbeRequest(string Provider, string Model);

public sealed record LocalLlmCompatibilityProbeResult(bool Compatible, string? Reason = null);

/// <summary>Request to calibrate tool use of one route.</summary>
public sealed record ToolUseCalibrationRequest(string Provider, string Model);

/// <summary>Whether a route calls tools reliably.</summary>
public sealed record ToolUseCalibrationResult(string Provider, string Model, bool Passed, double Score, DateTime CalibratedAtUtc, string? Reason = null);

/// <summary>Whether search may fall back to a slower path for a collection.</summary>
public sealed record SearchFallbackDecision(bool AllowFallback, string? Reason = null);

/// <summary>A proposed set of function preferences built from the installed models.</summary>
public sealed record RoutingProfileProposal(IReadOnlyList<LlmFunctionPreference> Preferences, string Summary);

/// <summary>One tracked model call.</summary>
public sealed record LlmUsageRecord
{
    public string CallId { get; init; } = Guid.NewGuid().ToString("N");
    public string UsageId { get; init; } = Guid.NewGuid().ToString("N");
    public string? PhysicalCallId { get; init; }
    public int ResponseTimeMs { get; init; }
    public bool FallbackUsed { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string? FunctionType { get; init; }
    public DateTime RequestTimestamp { get; init; } = DateTime.UtcNow;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public decimal EstimatedCost { get; init; }
    public decimal? ActualCost { get; init; }
    public bool WasSuccessful { get; init; }
    public bool HasCompleteContextMeasurement { get; init; }
}

/// <summary>Spend over a period.</summary>
public sealed record LlmCostSummary(decimal TotalCost, int TotalRequests, int InputTokens, int OutputTokens)
{
    public int TotalTokens => InputTokens + OutputTokens;
}

/// <summary>Spend of one group (function, provider or model).</summary>
public sealed record LlmCostBreakdown(string Group, decimal TotalCost, int Calls);
