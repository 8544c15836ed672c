/*
 * Turn hook for routine learning: renders an optional prompt section for a scope and handles an
 * accepted turn, returning a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Learning;

public interface IAgentRoutineLearningTurnHook
{
    Task<string?> RenderCurrentPromptSectionAsync(
        AgentRoutineLearningTurnScope scope,
        CancellationToken cancellationToken = default);

    Task<bool> OnAcceptedTurnAsync(
        AgentRoutineLearningTurnScope scope,
        CancellationToken cancellationToken = default);
}
