using SydeTor.Vibes.Agents;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Persists the Continual Vibe Assistant chat (distinct from Build run chat).
/// </summary>
public interface IVibeAssistantTranscriptStore
{
    Task<IReadOnlyList<VibeAssistantMessage>> LoadTranscriptAsync(
        string partitionKey,
        string conversationId,
        CancellationToken ct = default);

    Task SaveTranscriptAsync(
        string partitionKey,
        string conversationId,
        IReadOnlyList<VibeAssistantMessage> messages,
        CancellationToken ct = default);

    /// <summary>
    /// Clears only the current partition's cached Vibe Assistant transcript.
    /// Canonical conversation state remains intact.
    /// </summary>
    Task ClearTranscriptAsync(
        string partitionKey,
        string conversationId,
        CancellationToken ct = default);
}
