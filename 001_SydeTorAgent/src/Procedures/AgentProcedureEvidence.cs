/*
 * Immutable records group tool receipts with replay and revision data, recovery state with a
 * history version, fingerprint and inspection, and candidate steps.
 */
namespace SydeTor.Agent.Procedures;

public sealed record AgentProcedureRunEvidence(
    IReadOnlyList<AgentProcedureToolReceipt> Receipts,
    bool IsReplay,
    Guid? RevisionId);

public sealed record AgentProcedureRecovery(
    long HistoryVersion,
    string BindingFingerprint,
    AgentProcedureVerification Inspection,
    IReadOnlyList<AgentProcedureToolReceipt> Receipts);

/// <summary>
/// Record equality compares Steps by list reference, so two candidates holding equal steps in
/// separate lists are unequal.
/// </summary>
public sealed record AgentProcedureCandidate(
    IReadOnlyList<AgentProcedureStep> Steps);
