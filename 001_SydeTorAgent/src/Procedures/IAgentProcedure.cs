using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Explicit values. PromoteRevision is 0 and the default candidate kind.
/// </summary>
public enum AgentProcedureAcceptanceCandidateKind
{
    PromoteRevision = 0,
    ReconcileEffects = 1,
}

/// <summary>
/// Candidate is 0, so a revision is not Active unless it is set to Active explicitly.
/// </summary>
public enum AgentProcedureRevisionState
{
    Candidate = 0,
    Active = 1,
    Superseded = 2,
    Rejected = 3,
}

/// <summary>
/// Manual is 0, so an unset boundary reads as Manual.
/// </summary>
public enum AgentProcedureAuthorityBoundary
{
    Manual = 0,
    ToolPolicy = 1,
    Account = 2,
    Source = 3,
    ProfileSelection = 4,
    Route = 5,
    RemoteAuthority = 6,
}

/// <summary>
/// Durable authority summary. The owning host proves that every resource belongs to its closed
/// local/export domain before replay; ordinary connected-account appendices display but never define it.
/// </summary>
public enum AgentProcedureAuthorityDomain
{
    /// <summary>
    /// Connected is 0, so LocalOwnedOnly has to be set explicitly and never comes from a default.
    /// </summary>
    Connected = 0,
    LocalOwnedOnly = 1,
}

public enum AgentProcedureAuthorityResourceKind
{
    SqliteDatabase = 0,
    File = 1,
}

/// <summary>
/// Input is 0. A value taken from an earlier step needs PriorResult set explicitly.
/// </summary>
public enum AgentProcedureValueSource
{
    Input = 0,
    PriorResult = 1,
}

/// <summary>
/// VerifiedCompletion is 0 and the default mode.
/// </summary>
public enum AgentProcedureMode
{
    VerifiedCompletion = 0,
    EvidencePreparation = 1,
}

/// <summary>
/// A null candidate means the planner has nothing to propose from this evidence.
/// </summary>
public interface IAgentProcedurePlanner
{
    /// <summary>
    /// Produces a bounded candidate. The returned revision is never merely promoted; the store
    /// performs a compare exchange after final host validation.
    /// </summary>
    Task<AgentProcedureCandidate?> CreateCandidateAsync(
        AgentProcedureContext context,
        AgentProcedureRunEvidence evidence,
        CancellationToken ct = default);
}

public interface IAgentProcedureStore
{
    Task<AgentProcedureHistory?> GetAsync(AgentProcedureKey key, CancellationToken ct = default);
    /// <summary>
    /// Replaces the history only when the stored version still equals expectedVersion. False means
    /// a concurrent write happened, so reread and validate again.
    /// </summary>
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key,
        long expectedVersion,
        AgentProcedureHistory replacement,
        CancellationToken ct = default);
    /// <summary>Exact-route-only display enumeration; never a selection or execution read path.</summary>
    Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(
        string profileId,
        string agentId,
        CancellationToken ct = default);
}

public interface IAgentProcedureTurnContextProvider
{
    /// <summary>
    /// Host-owned integration boundary. A nonempty candidate list may supply exactly the already
    /// authoritative Task thread/turn and final result. Outside the active runner this returns None;
    /// no caller may synthesize, promote, or bypass authority from paths alone.
    /// </summary>
    AgentProcedureContext Create(
        AgentTurnRequest request,
        AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools);
}

public interface IAgentProcedureContextFactory
{
    /// <summary>
    /// Integration point for plugins that construct read-only candidate contexts after host-owned
    /// prepared input and admissible-tool verification. This method does not grant tool execution.
    /// </summary>
    AgentProcedureContext CreateReadOnly(
        AgentProcedureKey key,
        string bindingFingerprint,
        JsonObject inputs,
        IReadOnlyList<ToolDescriptor> tools,
        bool terminalResultAuthorized = false,
        AgentRoutineLearningContext? routineLearningContext = null);
}

public interface IAgentProcedureEffectEvidence : IToolExecutionEvidence, IToolDispatchEvidence
{
    /// <summary>
    /// Monotonically true once dispatch has entered any path whose external outcome has no host
    /// terminal preserving successful, failed, or explicitly failure-safe completion evidence.
    /// </summary>
    bool OutcomeUncertain { get; }
}
