namespace SydeTor.Agent.Runtime;

/// <summary>
/// Persistence for agent chat conversations — a resumable transcript of
/// user prompts and assistant responses, keyed by conversation id so the same
/// dialog can be continued across REPL launches (unlike the one-shot
/// <c>--resume</c> result alias).
/// </summary>
public interface IConversationStore
{
    /// <summary>Creates a new empty conversation (active until made inactive).</summary>
    Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default);

    /// <summary>Resolves a conversation by name+profile, creating it if absent. A previously
    /// inactive conversation with the same name is made active again and reused.</summary>
    Task<ChatConversationInfo> GetOrCreateAsync(string conversationId, string title, Guid? profileId = null, CancellationToken ct = default);

    /// <summary>Returns the conversation, or null if it doesn't exist or isn't active.</summary>
    Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Most-recent active conversations first.</summary>
    Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default);

    /// <summary>The id of the most recently active conversation, or null when there are none.</summary>
    Task<string?> GetLatestIdAsync(CancellationToken ct = default);

    /// <summary>The ordered user/assistant turns of a conversation.</summary>
    Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Records the user's prompt as a new pending turn and bumps the
    /// conversation's activity. Completed by <see cref="CompleteAssistantTurnAsync"/>.</summary>
    Task<ChatTurnInfo> AppendUserTurnAsync(string conversationId, string userText, IReadOnlyList<TurnImageAttachment>? images = null, IReadOnlyList<TurnFileAttachment>? files = null, CancellationToken ct = default);

    /// <summary>Fills in the assistant response and acting profile for a pending turn.</summary>
    Task CompleteAssistantTurnAsync(Guid turnId, string assistantText, Guid? profileId, TimeSpan duration, string? reasoningContent = null, CancellationToken ct = default, string? metadataJson = null);

    /// <summary>Soft-deletes a conversation — marks it inactive, keeping history for review.</summary>
    Task DeleteAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Renames a conversation.</summary>
    Task RenameAsync(string conversationId, string title, CancellationToken ct = default);

    /// <summary>Pins or unpins a conversation.</summary>
    Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default);

    /// <summary>Merges the given keys into the per-conversation JSON state dictionary.</summary>
    Task UpdateStateAsync(string conversationId, IReadOnlyDictionary<string, object?> stateUpdates, CancellationToken ct = default);

    /// <summary>Reads the per-conversation JSON state dictionary. Returns an empty dictionary when none.</summary>
    Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default);

    /// <summary>
    /// Searches transcripts across conversations and returns matching conversations, each with a
    /// preview snippet and, when known, the id of the matching turn; take defaults to 50.
    /// </summary>
    Task<IReadOnlyList<ChatConversationSearchResult>> SearchAsync(string query, int take = 50, CancellationToken ct = default)
        => throw new NotSupportedException("Conversation search is unavailable in this store.");

    /// <summary>Appends a continuation turn; by default it is recorded as an ordinary user turn.</summary>
    Task<ChatTurnInfo> AppendContinuationTurnAsync(string conversationId, string continuationPrompt, CancellationToken ct = default)
        => AppendUserTurnAsync(conversationId, continuationPrompt, null, null, ct);

    /// <summary>Marks conversations with the given id prefix inactive.</summary>
    Task RetireByIdPrefixAsync(string conversationIdPrefix, CancellationToken ct = default)
        => throw new NotSupportedException("This conversation store does not support namespace cleanup.");

    /// <summary>Removes inactive conversations whose id starts with the given prefix
    /// and that went inactive before the supplied cutoff. Returns the number
    /// of conversations removed; stores without support remove nothing.</summary>
    Task<int> DeleteInactiveByIdPrefixAsync(string conversationIdPrefix, DateTime inactiveBeforeUtc, CancellationToken ct = default)
        => Task.FromResult(0);
}

/// <summary>
/// One continuous agent dialog — an ordered series of user prompts and assistant
/// responses that can be resumed exactly where it stopped, unlike the one-shot
/// <c>--resume</c> flag which repeats only the latest result.
/// </summary>
/// <param name="Id">Stable identifier chosen by the host (e.g. the TUI).</param>
/// <param name="Title">Human-readable label shown when resuming.</param>
/// <param name="ProfileId">Profile the conversation is bound to, if any.</param>
/// <param name="CreatedUtc">When the conversation began.</param>
/// <param name="LastActivityUtc">When the most recent turn completed.</param>
public sealed record ChatConversationInfo(string Id, string Title, Guid? ProfileId, DateTime CreatedUtc, DateTime LastActivityUtc, bool IsPinned = false);

/// <summary>
/// A conversation matched by the cross-conversation transcript search surface.
/// Carries enough of the conversation row to render a result entry plus a short
/// preview snippet from the matching turn.
/// </summary>
public sealed record ChatConversationSearchResult(ChatConversationInfo Conversation, string Preview, Guid? TurnId = null);

/// <summary>
/// One turn of a conversation: what the user asked and the assistant's reply.
/// Turns with an empty <see cref="AssistantText"/> are still in flight (or were
/// interrupted) and are skipped when replaying a conversation's history.
/// </summary>
/// <param name="Id">Stable turn identifier, used to finalize production attribution after dispatch.</param>
/// <param name="ConversationId">The conversation this turn belongs to.</param>
/// <param name="Sequence">Order within the conversation, starting at 0.</param>
/// <param name="UserText">The user's prompt.</param>
/// <param name="AssistantText">The assistant's response (empty while in flight).</param>
/// <param name="ProfileId">Profile that produced the response, if any.</param>
/// <param name="ProfileName">Display name of the acting profile.</param>
/// <param name="CreatedUtc">When the prompt was submitted.</param>
/// <param name="CompletedUtc">When the response finished, if it has.</param>
/// <param name="ReasoningContent">Extended reasoning / thinking content, if any.</param>
/// <param name="UserImageBase64">First image (base64), persisted for display on resume; mirrors AllUserImages[0] for older rows and API clients.</param>
/// <param name="UserImageMediaType">MIME type of the first image.</param>
/// <param name="MetadataJson">Canonical JSON metadata capturing what state influenced the
/// final shaped input (transparency layer, memory retrieval evidence, controller timings,
/// tool-catalog digest, etc.). Persisted alongside turn rows so a caller can later
/// reconstruct or audit what about stack state was live at the time of any given turn.
/// Null when no metadata was captured.</param>
/// <param name="UserImages">Every image in the canonical user message, in order. The first
/// image is also persisted in the legacy single-image columns to preserve compatibility.</param>
/// <param name="UserFiles">File attachments in the canonical user message, in
/// order. Populated from the persisted JSON column; the legacy single-file
/// columns seed the first entry on rows created before that column existed.</param>
/// <param name="IsContinuation">True when this turn is a host-driven continuation
/// step rather than a user prompt. Defaulted to
/// false for backward compatibility with rows where the value was not captured.</param>
public sealed record ChatTurnInfo(
    Guid Id,
    string ConversationId,
    int Sequence,
    string UserText,
    string AssistantText,
    Guid? ProfileId,
    string? ProfileName,
    DateTime CreatedUtc,
    DateTime? CompletedUtc,
    string? ReasoningContent = null,
    string? UserImageBase64 = null,
    string? UserImageMediaType = null,
    string? MetadataJson = null,
    IReadOnlyList<TurnImageAttachment>? UserImages = null,
    IReadOnlyList<TurnFileAttachment>? UserFiles = null,
    bool IsContinuation = false)
{
    /// <summary>Every image attached to the turn, falling back to the legacy single image.</summary>
    public IReadOnlyList<TurnImageAttachment> AllUserImages =>
        UserImages is { Count: > 0 } images
            ? images
            : string.IsNullOrEmpty(UserImageBase64)
                ? Array.Empty<TurnImageAttachment>()
                : [new TurnImageAttachment(UserImageBase64, UserImageMediaType ?? "image/png", null)];

    /// <summary>Every file attached to the turn, empty when there are none.</summary>
    public IReadOnlyList<TurnFileAttachment> AllUserFiles => UserFiles ?? Array.Empty<TurnFileAttachment>();
}
