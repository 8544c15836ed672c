/*
 * Declares the procedure contracts. A planner builds a candidate from a context and run evidence.
 * A store reads and lists procedure histories and replaces one only against an expected version.
 * Factories create contexts, either read-only or from a turn request, profile and tool list.
 * Terminal results pass through a separate store in stages: StageAsync returns a lease,
 * CommitAsync takes that lease with a callback that refreshes current authority, and
 * ReadCommittedAsync reads a committed result by thread, turn and event. Effect evidence extends
 * tool execution evidence with an uncertain-outcome flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Procedures;

public enum AgentProcedureAcceptanceCandidateKind { PromoteRevision, ReconcileEffects }

public enum AgentProcedureAuthorityBoundary
{
    Manual, ToolPolicy, Account, Source, ProfileSelection, Route, RemoteAuthority
}

public enum AgentProcedureAuthorityDomain { Connected, LocalOwnedOnly }

public enum AgentProcedureAuthorityResourceKind { SqliteDatabase, File }

public enum AgentProcedureMode { VerifiedCompletion, EvidencePreparation }

public enum AgentProcedureRevisionState { Candidate, Active, Superseded, Rejected }

public enum AgentProcedureValueSource { Input, PriorResult }

public interface IAgentProcedureContextFactory
{
    /// <summary>
    /// terminalResultAuthorized defaults to false and the routine learning context defaults to
    /// null, so a caller that passes neither gets both defaults.
    /// </summary>
    AgentProcedureContext CreateReadOnly(
        AgentProcedureKey key, string bindingFingerprint, JsonObject inputs,
        IReadOnlyList<ToolDescriptor> tools, bool terminalResultAuthorized = false,
        AgentRoutineLearningContext? routineLearningContext = null);
}

public interface IAgentProcedureEffectEvidence : IToolExecutionEvidence
{
    bool OutcomeUncertain { get; }
}

public interface IAgentProcedurePlanner
{
    Task<AgentProcedureCandidate> CreateCandidateAsync(
        AgentProcedureContext context, AgentProcedureRunEvidence evidence, CancellationToken ct = default);
}

public interface IAgentProcedureStore
{
    Task<AgentProcedureHistory> GetAsync(AgentProcedureKey key, CancellationToken ct = default);
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key, long expectedVersion,
        AgentProcedureHistory replacement, CancellationToken ct = default);
    Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(
        string profileId, string agentId, CancellationToken ct = default);
}

public interface IAgentProcedureTerminalCommitStore
{
    Task<AgentProcedureTerminalStageLease> StageAsync(
        AgentProcedureContext context, Guid presentationProfileId, string inputText,
        string threadId, Guid turnId, string eventId, TurnCompleted completion,
        CancellationToken ct = default);
    Task<AgentProcedureTerminalCommitResult> CommitAsync(
        string threadId, Guid turnId, string eventId, TurnCompleted completion,
        AgentProcedureTerminalStageLease lease,
        Func<CancellationToken, Task<AgentProcedureCurrentAuthority>> refreshAuthority,
        CancellationToken ct = default);
    Task<AgentProcedureTerminalCommitResult> ReadCommittedAsync(
        string threadId, Guid turnId, string eventId, TurnCompleted completion,
        CancellationToken ct = default);
}

public interface IAgentProcedureTurnContextProvider
{
    AgentProcedureContext Create(
        AgentTurnRequest request, AgentProfileSnapshot profile, IReadOnlyList<ToolDescriptor> tools);
}
