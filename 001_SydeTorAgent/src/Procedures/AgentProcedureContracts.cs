/*
 * Contracts for the learned-procedure cycle. A context is built either read-only from a key,
 * binding fingerprint, inputs and tools, or from a live turn and profile. The planner turns a
 * context and run evidence into a candidate. Procedure histories are versioned per key and
 * replaced by compare-and-exchange, and they can be listed per profile and agent. A terminal
 * result is first staged as a lease, then committed, or read back once committed.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;
using SydeTor.Agent.Manager;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Procedures;

public interface IAgentProcedureContextFactory
{
    /// <summary>
    /// The two trailing arguments default to false and null, so callers that omit them get a
    /// context without terminal-result authorization.
    /// </summary>
    AgentProcedureContext CreateReadOnly(
        AgentProcedureKey key,
        string bindingFingerprint,
        JsonObject inputs,
        IReadOnlyList<ToolDescriptor> tools,
        bool terminalResultAuthorized = false,
        AgentRoutineLearningContext? routineLearningContext = null);
}

public interface IAgentProcedureTurnContextProvider
{
    AgentProcedureContext Create(
        AgentTurnRequest request,
        AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools);
}

public interface IAgentProcedurePlanner
{
    Task<AgentProcedureCandidate> CreateCandidateAsync(
        AgentProcedureContext context,
        AgentProcedureRunEvidence evidence,
        CancellationToken ct = default);
}

public interface IAgentProcedureStore
{
    Task<AgentProcedureHistory> GetAsync(
        AgentProcedureKey key,
        CancellationToken ct = default);

    /// <summary>
    /// Replaces the history only while the stored version equals expectedVersion; a false result
    /// means another write came first, so reread with GetAsync.
    /// </summary>
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key,
        long expectedVersion,
        AgentProcedureHistory replacement,
        CancellationToken ct = default);

    Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(
        string profileId,
        string agentId,
        CancellationToken ct = default);
}

public interface IAgentProcedureTerminalCommitStore
{
    /// <summary>
    /// Returns the lease that CommitAsync requires; staging records the context, presentation
    /// profile, input text and the turn's thread, turn, event and completion.
    /// </summary>
    Task<AgentProcedureTerminalStageLease> StageAsync(
        AgentProcedureContext context,
        Guid presentationProfileId,
        string inputText,
        string threadId,
        Guid turnId,
        string eventId,
        TurnCompleted completion,
        CancellationToken ct = default);

    /// <summary>
    /// Pass the lease from StageAsync with the same thread, turn, event and completion values.
    /// refreshAuthority is a callback, so current authority is read when the commit runs it, not
    /// when staging happened.
    /// </summary>
    Task<AgentProcedureTerminalCommitResult> CommitAsync(
        string threadId,
        Guid turnId,
        string eventId,
        TurnCompleted completion,
        AgentProcedureTerminalStageLease lease,
        Func<CancellationToken, Task<AgentProcedureCurrentAuthority>> refreshAuthority,
        CancellationToken ct = default);

    /// <summary>
    /// Reads a committed result by the same identifiers and completion without needing a lease.
    /// </summary>
    Task<AgentProcedureTerminalCommitResult> ReadCommittedAsync(
        string threadId,
        Guid turnId,
        string eventId,
        TurnCompleted completion,
        CancellationToken ct = default);
}
