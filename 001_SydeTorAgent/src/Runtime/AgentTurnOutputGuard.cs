/*
 * Defines a guard that examines a turn's proposed final text with its request and tool calls, and
 * returns a guard result.
 */
namespace SydeTor.Agent.Runtime;

public interface IAgentTurnOutputGuard
{
    AgentTurnOutputGuardResult Apply(AgentTurnOutputGuardContext context);

    /// <summary>
    /// The default runs the synchronous Apply and wraps its result in a completed task.
    /// </summary>
    public Task<AgentTurnOutputGuardResult> ApplyAsync(
        AgentTurnOutputGuardContext context,
        CancellationToken ct = default)
        => Task.FromResult(Apply(context));
}

public sealed record AgentTurnOutputGuardContext(
    AgentTurnRequest Request,
    string ProposedFinalText,
    IReadOnlyList<ToolCallCompleted> ToolCalls);
