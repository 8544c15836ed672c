/*
 * Small records and exceptions the router's selection, audit and execution steps hand between
 * them: the capability envelope a route must meet, the governor calls a selection traced, a route
 * survival session, the results of image and embedding calls, the typed-JSON attempt scope, the
 * refusal of one Model Scout route, a reference probe's verdict, and the exceptions that tell a
 * caller why routing stopped.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Execution;

namespace SydeTor.LlmRouting;

/// <summary>The capability a route must prove: a score floor, a tier and, when asked, a measured score.</summary>
public sealed record ModelScoutCapabilityEnvelope(decimal? MinimumCapabilityScore, ModelScoutTier RequiredTier, bool RequireMeasuredCapabilityScore)
{
    /// <summary>True when the envelope asks for anything at all.</summary>
    public bool IsConstrained => MinimumCapabilityScore is > 0m || TierFloor(RequiredTier) > 0m || RequireMeasuredCapabilityScore;

    public bool Admits(decimal capabilityScore, ModelScoutCapabilityEvidenceKind? kind)
    {
        if (MinimumCapabilityScore is { } floor && capabilityScore < floor) return false;
        if (capabilityScore < TierFloor(RequiredTier)) return false;
        return !RequireMeasuredCapabilityScore || IsMeasured(kind);
    }

    /// <summary>The score a tier starts at on the 0-100 capability scale.</summary>
    public static decimal TierFloor(ModelScoutTier tier) => tier switch
    {
        ModelScoutTier.Frontier => 85m,
        ModelScoutTier.Balanced => 60m,
        _ => 0m
    };

    public static bool IsMeasured(ModelScoutCapabilityEvidenceKind? kind)
        => kind is ModelScoutCapabilityEvidenceKind.MeasuredGeneralBenchmark
            or ModelScoutCapabilityEvidenceKind.MeasuredFunctionBenchmark
            or ModelScoutCapabilityEvidenceKind.OperatorClearance;
}

/// <summary>One advisor candidate as a selection trace keeps it.</summary>
public sealed record RoutingGovernorCandidateTrace(
    string AdvisorName,
    LlmRoutePolicyKind PolicyKind,
    int Priority,
    string? Provider,
    string? Model,
    string? FallbackProvider,
    string? FallbackModel,
    decimal? MinimumCapabilityScore,
    bool RequireMeasuredCapabilityScore,
    ModelScoutTier? RequiredTier,
    bool BlockWeakerPolicyFallback,
    bool RequireCurrentFunctionEvidence,
    bool RequiresVision,
    bool? SupportsToolUse,
    bool? SupportsStructuredOutput,
    int? MaxContextTokens,
    string? CapabilityEvidenceSource,
    bool PersistPreference,
    string? Reason);

/// <summary>One call to the routing governor made while selecting a route.</summary>
public sealed record RoutingGovernorTrace(
    bool HardSafetyOnly,
    string? AdvisorName,
    LlmRoutePolicyKind PolicyKind,
    int Priority,
    RoutingPolicy Policy,
    BudgetPressureSnapshot BudgetPressure,
    IReadOnlyList<LlmRoutingGovernorEvaluation> Evaluations,
    IReadOnlyList<RoutingGovernorCandidateTrace> Candidates);

/// <summary>What one route selection consulted, kept for its audit row.</summary>
public sealed class RoutingSelectionTrace
{
    public List<RoutingGovernorTrace> GovernorCalls { get; } = [];
}

/// <summary>A run through a function's route survival set, bound to the set it started from.</summary>
public sealed record RouteSurvivalAttemptSession(string FunctionType, LlmRouteSurvivalSet SurvivalSet);

/// <summary>The outcome of one routed image call.</summary>
public sealed record LlmImageResult
{
    public bool Success { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";

    /// <summary>The image, as a data URI or a link the provider returned.</summary>
    public string? ImageUri { get; init; }
    public decimal? CostUsd { get; init; }
    public TimeSpan? Duration { get; set; }
    public string? ErrorMessage { get; init; }
    public RequestResilienceScope? ResilienceScope { get; init; }
    public DateTime? ResilienceUntilUtc { get; init; }
}

/// <summary>The outcome of one routed embedding call.</summary>
public sealed record LlmEmbeddingResult
{
    public bool Success { get; init; }
    public bool Transient { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string FunctionType { get; init; } = "";
    public float[] Vector { get; init; } = [];
    public int TokenCount { get; init; }
    public decimal EstimatedCost { get; init; }
    public TimeSpan Duration { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>The typed-JSON call in flight: its first committed route stays fixed for fallback classification.</summary>
public sealed class TypedJsonAttemptScope
{
    public LlmModelSelection? InitialSelection { get; set; }
}

public static class TypedJsonScope
{
    private static readonly AsyncLocal<TypedJsonAttemptScope?> Current = new();

    public static TypedJsonAttemptScope? Value => Current.Value;

    public static IDisposable Enter()
    {
        var previous = Current.Value;
        Current.Value = new TypedJsonAttemptScope();
        return new Restore(previous);
    }

    private sealed class Restore(TypedJsonAttemptScope? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}

/// <summary>Why Model Scout's candidate could not carry an explicit model request.</summary>
public sealed record ModelRouteRejection(string Provider, string Model, string Reason);

/// <summary>A reference probe's verdict on one route, with the candidate it measured.</summary>
public sealed record ReferenceProbeJudgment(bool Passed, ModelScoutCandidate Candidate, string? Reason = null);

/// <summary>The call ran, but its audit receipt could not be stored, so its result is withheld.</summary>
public sealed class RoutingAuditPersistenceException : InvalidOperationException
{
    public RoutingAuditPersistenceException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The stored preference or survival set changed while a survival run was going through its alternates.</summary>
public sealed class SurvivalBindingChangedException : InvalidOperationException
{
    public SurvivalBindingChangedException(string message) : base(message) { }
}

/// <summary>No route qualifies yet, but one may once capability discovery finishes; try again later.</summary>
public sealed class LlmRouteTemporarilyUnavailableException : InvalidOperationException
{
    public LlmRouteTemporarilyUnavailableException(string message) : base(message) { }
}
