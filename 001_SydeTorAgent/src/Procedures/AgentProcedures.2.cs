/*
 * Enums for learned agent procedures: run mode, revision lifecycle, value source, authority domain
 * and acceptance candidate kind, plus the resource kinds and authority boundaries a runbook
 * declares.
 */
namespace SydeTor.Agent.Procedures;

public enum AgentProcedureMode { VerifiedCompletion, EvidencePreparation }
public enum AgentProcedureRevisionState { Candidate, Active, Superseded, Rejected }
public enum AgentProcedureValueSource { Input, PriorResult }
public enum AgentProcedureAuthorityDomain { Connected, LocalOwnedOnly }
public enum AgentProcedureAcceptanceCandidateKind { PromoteRevision, ReconcileEffects }
public enum AgentProcedureAuthorityResourceKind { SqliteDatabase, File }

/// <summary>The user/account/source/route/remote authority domain(s) a runbook can schema-prove, never
/// supply itself. Absent, a runbook cannot Promote at all. Local owned storage
/// (File/SqliteDatabase) may only declare LocalOwnedOnly; the shipped namespace/repository/event runbooks
/// declare Connected, verifying portable over an authenticated remote/loopback PlatformServiceRequest.</summary>
public enum AgentProcedureAuthorityBoundary
{
    /// <summary>
    /// The values are explicit, so reordering members keeps their numbers. Manual is 0, so an unset
    /// boundary reads as Manual.
    /// </summary>
    Manual = 0,
    ToolPolicy = 1,
    Account = 2,
    Source = 3,
    ProfileSelection = 4,
    Route = 5,
    RemoteAuthority = 6,
}
