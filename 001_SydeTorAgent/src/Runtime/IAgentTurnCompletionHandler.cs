namespace SydeTor.Agent.Runtime;

/// <summary>
/// Hook run after a turn ends. RequiresSuccessfulCompletion decides whether failed or cancelled
/// turns reach it.
/// </summary>
public interface IAgentTurnCompletionHandler
{
    Task OnTurnCompletedAsync(AgentTurnCompletedContext context, CancellationToken ct = default);

    /// <summary>
    /// True for hooks that must only run for a normally completed turn.
    /// The default (false) lets the hook also run for a failed or cancelled turn.
    /// </summary>
    bool RequiresSuccessfulCompletion => false;
}
