namespace SydeTor.Agent.Runtime;

/// <summary>Runtime adapter over exactly-once mission authority and continual-learning signals.</summary>
public interface IMissionSteeringAuthority
{
    /// <summary>
    /// This is the only member without a default body. An implementer that overrides nothing else
    /// reports every ticket as inactive and recovers no steering, because the defaults below return
    /// false and an empty list.
    /// </summary>
    Task<MissionSteeringAuthorityResult> ApplyAsync(
        AgentTurnSteeringRequest request,
        AgentTurnSteeringRegistration activeTurn,
        CancellationToken ct);

    /// <summary>
    /// Proves that the durable ticket still owns the current turn Submitted → Running transition.
    /// The transition remains atomic with turn execution in conversation storage.
    /// </summary>
    Task<bool> IsActiveAsync(AgentTurnSteeringRegistration registration, CancellationToken ct) => Task.FromResult(false);

    /// <summary>
    /// Non-destructively rediscovers validated mission rows that are currently Submitted for the
    /// exact durable turn prepared for recovery. The conversation coordinator later applies them
    /// after a successful completion; it deliberately does not leave speculative mission mutations
    /// when a turn itself still fails before completing.
    /// </summary>
    Task<IReadOnlyList<RecoveredMissionSteering>> RecoverAcceptedAsync(
        AgentTurnSteeringRegistration activeTurn,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<RecoveredMissionSteering>>([]);
}
