/*
 * Hook contract for routine learning in ordinary turns. It renders the learned-practice prompt
 * section for a scope and is told of each accepted turn for that scope. The practice kinds name
 * the learned behaviors: verifying evidence, consulting knowledge, asking a clarifying question
 * and recording an outcome.
 */
namespace SydeTor.Agent.Learning;

public enum AgentLearnedPracticeKind { VerifyEvidence, ConsultKnowledge, AskClarifyingQuestion, RecordOutcome }

/// <summary>
/// Observes completed ordinary turns and supplies one ephemeral, current learned-practice section.
/// Implementations must not synthesize a terminal answer or alter transcript, memory, thread projection,
/// product ownership, or the tool loop. A failure before observation fails open to ordinary execution.
/// </summary>
public interface IAgentRoutineLearningTurnHook
{
    Task<string> RenderCurrentPromptSectionAsync(
        AgentRoutineLearningTurnScope scope,
        CancellationToken cancellationToken = default);

    Task<bool> OnAcceptedTurnAsync(
        AgentRoutineLearningTurnScope scope,
        CancellationToken cancellationToken = default);
}
