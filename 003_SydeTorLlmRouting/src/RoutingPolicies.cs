/*
 * Fixed routing policies. FunctionTypeProfiles gives each function type its call context (who
 * waits, how urgent, what workload) from its work lane, its assurance profile and the token
 * estimator the router uses. ModelScoutTierPolicy derives a tier from urgency and interactivity
 * when the caller named none. ModelScoutExecutionAdmission records under which constraint a route
 * was admitted, keyed by the selection's audit correlation id, so the execution receipt can name
 * it. ModelScoutModelRequests builds the error for an explicit model request no route can meet.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

public static class FunctionTypeProfiles
{
    /// <summary>Estimates the tokens of a text; about four characters a token unless a host sets its own.</summary>
    public static Func<string, int>? TokenEstimator { get; set; } = static text => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    /// <summary>The call context the function type's lane implies.</summary>
    public static LlmCallContext Resolve(string functionType)
        => Resolve(functionType, LlmInteractivity.Unspecified, LlmPrivacyClass.Unspecified, LlmUrgency.Unspecified, LlmWorkloadKind.Unspecified);

    /// <summary>The lane's context, with every hint that is not Unspecified taking precedence.</summary>
    public static LlmCallContext Resolve(string functionType, LlmInteractivity interactivity, LlmPrivacyClass privacyClass, LlmUrgency urgency, LlmWorkloadKind workload)
    {
        var lane = FunctionLaneMap.Resolve(functionType);
        var (laneInteractivity, laneUrgency, laneWorkload, latency) = lane switch
        {
            LlmWorkLane.Chat => (LlmInteractivity.UserWaiting, LlmUrgency.Normal, LlmWorkloadKind.InteractiveResponse, (int?)30_000),
            LlmWorkLane.Deep => (LlmInteractivity.UserWaiting, LlmUrgency.Normal, LlmWorkloadKind.InteractiveResponse, (int?)120_000),
            LlmWorkLane.Embedding => (LlmInteractivity.Background, LlmUrgency.Batch, LlmWorkloadKind.Maintenance, (int?)null),
            _ => (LlmInteractivity.Background, LlmUrgency.Batch, LlmWorkloadKind.DeferredEnrichment, (int?)null)
        };
        return new LlmCallContext(
            interactivity == LlmInteractivity.Unspecified ? laneInteractivity : interactivity,
            privacyClass)
        {
            Urgency = urgency == LlmUrgency.Unspecified ? laneUrgency : urgency,
            Workload = workload == LlmWorkloadKind.Unspecified ? laneWorkload : workload,
            LatencyBudgetMs = latency
        };
    }

    /// <summary>Deep work (planning, coding, evidence) is verified; everything else is standard.</summary>
    public static LlmAssuranceProfile GetAssuranceProfile(string functionType)
        => FunctionLaneMap.Resolve(functionType) == LlmWorkLane.Deep ? LlmAssuranceProfile.Verified : LlmAssuranceProfile.Standard;
}

public static class ModelScoutTierPolicy
{
    public static ModelScoutTier DeriveTier(LlmUrgency urgency, LlmInteractivity interactivity, bool hasManualOrPremiumSignals)
    {
        if (hasManualOrPremiumSignals || urgency == LlmUrgency.Urgent) return ModelScoutTier.Frontier;
        if (urgency == LlmUrgency.Batch || interactivity == LlmInteractivity.Background) return ModelScoutTier.Economy;
        return ModelScoutTier.Balanced;
    }
}

public static class ModelScoutExecutionAdmission
{
    private static readonly ConcurrentDictionary<string, string> Admissions = new(StringComparer.Ordinal);

    /// <summary>
    /// Admits the exact route of the selection under the named constraint ("exact-user",
    /// "manual", "model-scout"). A selection without a provider or model cannot be admitted.
    /// </summary>
    public static void AdmitExactConstraint(string functionType, LlmModelSelection selection, string constraint)
    {
        if (string.IsNullOrWhiteSpace(selection.Provider) || string.IsNullOrWhiteSpace(selection.Model))
            throw new LlmRouteSelectionBlockedException($"A route for {functionType} cannot be admitted without a provider and a model.");
        if (!string.IsNullOrWhiteSpace(selection.AuditCorrelationId))
            Admissions[selection.AuditCorrelationId] = constraint;
    }

    /// <summary>The constraint the selection with this correlation id was admitted under, or null.</summary>
    public static string? Find(string? auditCorrelationId)
        => auditCorrelationId is not null && Admissions.TryGetValue(auditCorrelationId, out var constraint) ? constraint : null;
}

public static class ModelScoutModelRequests
{
    public static LlmModelRequestUnavailableException Unavailable(
        string functionType,
        LlmModelRequest request,
        ModelScoutRecommendationDecision decision,
        string reason,
        IReadOnlyList<ModelRouteRejection>? rejections = null)
    {
        var requested = string.Join("/", new[] { request.Provider, request.Model }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (requested.Length == 0) requested = string.Join(", ", request.PreferredModels);
        var detail = rejections is { Count: > 0 }
            ? " Refused: " + string.Join("; ", rejections.Select(r => $"{r.Provider}/{r.Model}: {r.Reason}"))
            : string.Empty;
        return new LlmModelRequestUnavailableException(
            $"The requested model {(requested.Length == 0 ? "(unnamed)" : requested)} cannot run {functionType}: {reason}. {decision.Reason}{detail}".Trim());
    }
}
