/*
 * Immutable records for stored agent procedures: a keyed, versioned history holds revisions, each
 * with steps, fingerprints, a state and optional verification, while tool receipts record
 * individual tool calls; both revisions and receipts reuse the verification record as evidence.
 */
using System.Text.Json.Nodes;
using SydeTor.Abstractions;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// The two fingerprints are optional init-only properties, so they stay null unless a caller sets
/// them.
/// </summary>
public sealed record AgentProcedureVerification(
    string VerifierId,
    string EvidenceHash,
    DateTimeOffset VerifiedAt)
{
    public string? PreconditionsFingerprint { get; init; }

    public string? SafetyFingerprint { get; init; }
}

/// <summary>
/// With no other values given, a new revision starts as Candidate with no verification and no
/// failure code.
/// </summary>
public sealed record AgentProcedureRevision(
    Guid Id,
    Guid? ParentRevisionId,
    string BindingFingerprint,
    string ToolFingerprint,
    IReadOnlyList<AgentProcedureStep> Steps,
    DateTimeOffset CreatedAt,
    AgentProcedureRevisionState State = AgentProcedureRevisionState.Candidate,
    AgentProcedureVerification? Verification = null,
    string? FailureCode = null)
{
    /// <summary>The host inspection a rejected effect checkpoint refers to, if any.</summary>
    public Guid? InspectionId { get; init; }

    public string? InspectionLabel { get; init; }

    /// <summary>Host proof that a checkpointed effect completed.</summary>
    public AgentProcedureVerification? EffectInspection { get; init; }
}

/// <summary>
/// ActiveRevisionId may be null, so a history can hold revisions with none of them active.
/// </summary>
public sealed record AgentProcedureHistory(
    AgentProcedureKey Key,
    long Version,
    Guid? ActiveRevisionId,
    IReadOnlyList<AgentProcedureRevision> Revisions);

/// <summary>
/// HostCompletionVerified defaults to false, and OutcomeUncertain is a nullable bool, so an unset
/// value stays distinct from false.
/// </summary>
public sealed record AgentProcedureToolReceipt(
    string ToolId,
    JsonObject Arguments,
    JsonNode? Result,
    bool IsError,
    bool WasDispatched,
    bool MayHaveSideEffects,
    bool HostCompletionVerified = false,
    string? FormattedResult = null,
    bool? OutcomeUncertain = null,
    string? InvocationId = null)
{
    /// <summary>Host proof that this effect completed; attached only when the host verified completion.</summary>
    public AgentProcedureVerification? EffectInspection { get; init; }
}
