/*
 * Declares the routine-learning contracts. The store reads a procedure key's learning history,
 * which may be null, and writes only through a compare-exchange against an expected version. The
 * turn hook renders a prompt section and handles accepted turns.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Learning;

public enum AgentLearnedPracticeKind
{
    VerifyEvidence,
    ConsultKnowledge,
    AskClarifyingQuestion,
    RecordOutcome
}

public enum AgentRoutineLearningRevisionState
{
    Staged, Active, Superseded, Rejected, Adopted
}

public interface IAgentRoutineLearningStore
{
    Task<AgentRoutineLearningHistory?> GetAsync(
        AgentProcedureKey key, CancellationToken ct = default);
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key, long expectedVersion,
        AgentRoutineLearningHistory? replacement, CancellationToken ct = default);
}

public interface IAgentRoutineLearningTurnHook
{
    Task<string> RenderCurrentPromptSectionAsync(
        AgentRoutineLearningTurnScope scope, CancellationToken cancellationToken = default);
    Task<bool> OnAcceptedTurnAsync(
        AgentRoutineLearningTurnScope scope, CancellationToken cancellationToken = default);
}
