/*
 * Persists chat conversations, their turns and a per-conversation state object. A turn is written
 * in two steps: the user's text and any image or file attachments are appended first, and the
 * assistant's text, duration, optional reasoning and metadata JSON are written later by turn id.
 * Conversations can also be listed, renamed, pinned and deleted, and their state is merged in or
 * read back as a dictionary snapshot.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ChatAttachments;
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

public interface IConversationStore
{
    Task<ChatConversationInfo> GetOrCreateAsync(
        string conversationId,
        string title,
        Guid? profileId = null,
        CancellationToken ct = default);

    Task<ChatConversationInfo> CreateAsync(
        Guid? profileId = null,
        CancellationToken ct = default);

    Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default);

    /// <summary>
    /// Returns at most take conversations, 25 when not given.
    /// </summary>
    Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default);

    Task<string?> GetLatestIdAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default);

    Task<ChatTurnInfo> AppendUserTurnAsync(
        string conversationId,
        string userText,
        IReadOnlyList<TurnImageAttachment>? images = null,
        IReadOnlyList<TurnFileAttachment>? files = null,
        CancellationToken ct = default);

    /// <summary>
    /// The cancellation token comes before metadataJson, so passing metadata needs a named argument
    /// or an explicit token.
    /// </summary>
    Task CompleteAssistantTurnAsync(
        Guid turnId,
        string assistantText,
        Guid? profileId,
        TimeSpan duration,
        string? reasoningContent = null,
        CancellationToken ct = default,
        string? metadataJson = null);

    Task DeleteAsync(string conversationId, CancellationToken ct = default);

    Task RenameAsync(string conversationId, string title, CancellationToken ct = default);

    Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default);

    /// <summary>
    /// Merges structured state into the persisted per-conversation JSON object.
    /// </summary>
    Task UpdateStateAsync(
        string conversationId,
        IReadOnlyDictionary<string, object?> stateUpdates,
        CancellationToken ct = default);

    /// <summary>
    /// Reads the persisted per-conversation JSON object as a detached dictionary snapshot.
    /// Missing or malformed storage returns an empty dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<string, object?>> GetStateAsync(
        string conversationId,
        CancellationToken ct = default);
}
