/*
 * Defines the contracts for steering an agent turn while it runs. A caller sends a message aimed
 * at an expected turn. A coordinator registers each running turn and gives it a source that the
 * chat loop drains, then marks steerings as applied and closes the turn. The source adapts its
 * updates to the chat-level steering interface and waits by polling.
 */
namespace SydeTor.Agent.Runtime;

public interface IAgentTurnSteeringService
{
    Task<AgentTurnSteeringResult> SteerAsync(string conversationId, string expectedTurnId, string message, CancellationToken ct = default);

    /// <summary>
    /// By default this reports no active registration, so implementations that do not override it
    /// always look idle.
    /// </summary>
    Task<AgentTurnSteeringRegistration?> GetActiveRegistrationAsync(string conversationId, CancellationToken ct = default)
        => Task.FromResult<AgentTurnSteeringRegistration?>(null);

    Task<AgentTurnSteeringResult> SteerAsync(AgentTurnSteeringRequest request, CancellationToken ct = default)
        => SteerAsync(request.ConversationId, request.ExpectedTurnId, request.Message, ct);
}

public sealed record AgentTurnSteeringResult(AgentTurnSteeringStatus Status, string? SteeringId = null, string? TurnId = null)
{
    public long? Sequence { get; init; }
    public int? ConstraintRevision { get; init; }

    public string? Reason { get; init; }

    public bool Accepted => Status is AgentTurnSteeringStatus.Accepted;
}

public sealed record AgentTurnSteeringUpdate(string SteeringId, string Message);

public interface IAgentTurnSteeringSource : SydeTor.Abstractions.LlmRouting.IChatSteeringSource
{
    bool TryTake(out AgentTurnSteeringUpdate update);

    bool SydeTor.Abstractions.LlmRouting.IChatSteeringSource.TryTake(out SydeTor.Abstractions.LlmRouting.ChatSteeringUpdate update)
    {
        if (TryTake(out var value))
        {
            update = new SydeTor.Abstractions.LlmRouting.ChatSteeringUpdate(value.SteeringId, value.Message);
            return true;
        }

        // On a miss the out value is null despite its non-nullable type, so callers must check the
        // return value first.
        update = null!;
        return false;
    }

    /// <summary>
    /// This waits a fixed 25 milliseconds instead of waiting for a signal, so consumers poll;
    /// cancellation ends the delay by throwing.
    /// </summary>
    async ValueTask SydeTor.Abstractions.LlmRouting.IChatSteeringSource.WaitForUpdateAsync(CancellationToken ct)
        => await Task.Delay(25, ct).ConfigureAwait(false);
}

public interface IAgentTurnSteeringCoordinator : IAgentTurnSteeringService
{
    IAgentTurnSteeringSource Register(string conversationId, Guid durableTurnId, string streamTurnId);

    Task<IAgentTurnSteeringSource> RegisterAsync(AgentTurnSteeringRegistration registration, CancellationToken ct = default)
        => Task.FromResult(Register(registration.ConversationId, registration.DurableTurnId, registration.StreamTurnId));

    Task MarkAppliedAsync(string conversationId, Guid durableTurnId, string streamTurnId, string steeringId, CancellationToken ct = default);

    Task<IReadOnlyList<TurnSteeringDeferred>> CloseAsync(string conversationId, Guid durableTurnId, string streamTurnId, CancellationToken ct = default);
}
