/*
 * Declares the contracts for routing and recording an independent audit of continual acceptance: a
 * route authority that returns adjusted router options, a static guard that rejects options that
 * drift from a requested exact pin, and a ledger whose reservation is passed back into Enter,
 * RecordShapeAsync and SealAsync. The closure record carries an audit outcome, and Describe turns
 * its reason into a host-facing instruction.
 */
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Continual;

public interface IContinualAcceptanceRouteAuthority
{
    /// <summary>
    /// Default interface property, so implementers that do not override it report "agent-chat"; it
    /// is reachable only through an interface-typed reference.
    /// </summary>
    public string IndependentAuditFunctionType => "agent-chat";
    Task<LlmRouterOptions> AuthorizeAsync(
        ContinualAcceptanceRequest request, string functionType, string prompt,
        LlmRouterOptions options, CancellationToken ct);
}

public static class ContinualAcceptanceRoutePolicy
{
    public static void RequireExactPin(
        ContinualAcceptanceRequest request, LlmRouterOptions options)
    {
        // When the request does not ask for an exact route, the options pass with no check at all.
        if (!request.RequireExactRoute) return;
        // All four conditions must hold together: the provider and model match ordinally and
        // case-sensitively, fallback is off, and tool use is off. A request with fallback still
        // enabled throws even when provider and model match.
        if (options.OverrideProvider != request.Provider ||
            options.OverrideModel != request.Model ||
            !options.DisableFallback || options.RequiresToolUse)
        {
            // The rejection is an exception rather than a return value, so callers that must
            // continue have to catch it.
            throw new UnauthorizedAccessException(
                "Independent auditing must retain the exact host pin without fallback or tool authority.");
        }
    }
}

public interface IContinualDeliveryAuditLedger
{
    /// <summary>
    /// The returned reservation is the handle that Enter, RecordShapeAsync and SealAsync take.
    /// </summary>
    Task<ContinualDeliveryAuditReservation> ReserveAsync(
        ContinualAcceptanceRequest request, bool isRepair, CancellationToken ct);
    IDisposable Enter(ContinualDeliveryAuditReservation reservation);
    /// <summary>
    /// By default the ledger cannot prove any closure and reports Unknown with
    /// MissingOrCorruptProof.
    /// </summary>
    Task<ContinualDeliveryAuditClosure> InspectAsync(
        ContinualAcceptanceRequest request, CancellationToken ct)
        => Task.FromResult(new ContinualDeliveryAuditClosure(
            ContinualDeliveryAuditClosureKind.Unknown,
            ContinualDeliveryAuditClosureReason.MissingOrCorruptProof));
    Task<bool> RecordShapeAsync(
        ContinualAcceptanceRequest request, ContinualDeliveryAuditReservation reservation,
        ContinualDeliveryAuditResponseShape shape, CancellationToken ct);
    Task SealAsync(
        ContinualAcceptanceRequest request, ContinualDeliveryAuditReservation reservation,
        CancellationToken ct);
    /// <summary>
    /// Without an override, correction provenance is never treated as proven.
    /// </summary>
    Task<bool> ValidateCorrectionProvenanceAsync(
        ContinualAcceptanceRequest request, CancellationToken ct)
        => Task.FromResult(false);
    /// <summary>
    /// Without an override, preparation always reports failure.
    /// </summary>
    Task<bool> TryPreparePhysicalAuditRequestAsync(
        ContinualAcceptanceRequest request, LlmRouterOptions options, CancellationToken ct)
        => Task.FromResult(false);
}

public sealed record ContinualDeliveryAuditClosure(
    ContinualDeliveryAuditClosureKind Kind, ContinualDeliveryAuditClosureReason Reason,
    string? CandidateSha256 = null, Guid? AuditCallId = null, int? Ordinal = null)
{
    /// <summary>
    /// MissingOrCorruptProof and any value with no named case fall to the default message. Every
    /// message tells the host to keep the saved result rather than repeat it.
    /// </summary>
    public static string Describe(ContinualDeliveryAuditClosureReason reason) => reason switch
    {
        ContinualDeliveryAuditClosureReason.InvalidReferences =>
            "The retained audit rejected its receipt-reference roles; preserve the saved result for correction without repeating work.",
        ContinualDeliveryAuditClosureReason.IncompleteShape =>
            "The retained audit response was incomplete; preserve the saved result for reconciliation without repeating work.",
        ContinualDeliveryAuditClosureReason.SemanticRetry =>
            "The retained audit found the saved result incomplete; preserve completed effects and correct only the saved report.",
        ContinualDeliveryAuditClosureReason.NeedsUserHelp =>
            "The retained audit identified an unresolved decision; preserve completed effects and request no automatic replay.",
        ContinualDeliveryAuditClosureReason.UnknownPhysicalOutcome =>
            "The audit call's physical outcome is unknown; preserve the saved result and do not repeat it.",
        ContinualDeliveryAuditClosureReason.BindingDrift =>
            "The retained audit no longer matches the exact saved candidate; preserve it for host reconciliation.",
        _ => "The audit closure proof is missing or corrupt; preserve the saved result for host reconciliation.",
    };
}
