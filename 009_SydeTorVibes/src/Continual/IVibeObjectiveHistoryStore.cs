using SydeTor.Agent.Continual;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Detached objective-history feed (checkpoints, goal edits, redirects, etc.)
/// exposed as a product port on top of <see cref="IContinualObjectiveStore"/>;
/// deliberately not part of the reusable Agent read/write contracts so
/// <c>MinimalContinualAgent</c> and <c>SydeTor.Vibes.CodeTools</c> can keep
/// using the generic objective-store facets unchanged.
/// </summary>
public interface IVibeObjectiveHistoryStore
{
    Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListForConversationAsync(
        string partitionKey,
        string conversationId,
        int limit,
        CancellationToken ct = default);
}
