using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Fences one continual-acceptance side effect from another. A reconstructed
/// adapter reserves and seals under the same resumable identity before the
/// gateway runs. Only an open reservation may be inspected for an exact
/// response shape; missing or corrupt proof always fails closed.
/// </summary>
public interface IContinualDeliveryAuditLedger
{
    /// <summary>Claims the only logical audit slot for one delivered candidate.</summary>
    Task<ContinualDeliveryAuditReservation> ReserveAsync(
        ContinualAcceptanceRequest request,
        bool isRepair,
        CancellationToken ct);

    /// <summary>Ensures duplicate gateway callbacks in a process cannot enter the fence.</summary>
    IDisposable Enter(ContinualDeliveryAuditReservation reservation);

    /// <summary>
    /// By default this returns false, so a ledger that does not override it never prepares a
    /// physical audit request.
    /// </summary>
    public Task<bool> TryPreparePhysicalAuditRequestAsync(
        ContinualAcceptanceRequest request, LlmRouterOptions options, CancellationToken ct)
        => Task.FromResult(false);

    /// <summary>Records only an exact terminal response shape for request audit proof.</summary>
    Task<bool> RecordShapeAsync(
        ContinualAcceptanceRequest request,
        ContinualDeliveryAuditReservation reservation,
        ContinualDeliveryAuditResponseShape shape,
        CancellationToken ct);

    /// <summary>
    /// By default this returns false, so correction provenance is rejected unless an implementation
    /// proves it.
    /// </summary>
    Task<bool> ValidateCorrectionProvenanceAsync(ContinualAcceptanceRequest request, CancellationToken ct)
        => Task.FromResult(false);

    /// <summary>
    /// By default the closure is Unknown with MissingOrCorruptProof. This keeps the fail-closed
    /// rule for ledgers that keep no proof.
    /// </summary>
    Task<ContinualDeliveryAuditClosure> InspectAsync(ContinualAcceptanceRequest request, CancellationToken ct)
        => Task.FromResult(new ContinualDeliveryAuditClosure(
            ContinualDeliveryAuditClosureKind.Unknown,
            ContinualDeliveryAuditClosureReason.MissingOrCorruptProof));

    /// <summary>
    /// Takes the reservation returned by ReserveAsync for this same request. Reserving and sealing
    /// must share one resumable identity.
    /// </summary>
    Task SealAsync(
        ContinualAcceptanceRequest request,
        ContinualDeliveryAuditReservation reservation,
        CancellationToken ct);
}

/// <summary>
/// Only Kind and Reason are required. The candidate hash, call id and ordinal stay null when the
/// proof does not bind them, as in the default InspectAsync result.
/// </summary>
public sealed record ContinualDeliveryAuditClosure(
    ContinualDeliveryAuditClosureKind Kind,
    ContinualDeliveryAuditClosureReason Reason,
    string? CandidateSha256 = null,
    Guid? AuditCallId = null,
    int? Ordinal = null)
{
    /// <summary>
    /// Every message tells the host to keep the saved result rather than repeat the work. Any
    /// reason not listed, including a newly added one, gets the missing-or-corrupt text.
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
