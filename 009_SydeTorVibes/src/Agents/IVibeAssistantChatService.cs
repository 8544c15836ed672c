using SydeTor.Chat;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// The native-hub "Ask" assistant chat.
/// </summary>
public interface IVibeAssistantChatService
{
    /// <summary>
    /// The conversation so far, read-only to callers.
    /// </summary>
    IReadOnlyList<VibeAssistantMessage> Messages { get; }

    /// <returns>The assistant's final reply text.</returns>
    Task<string> AskAsync(string message, IReadOnlyList<ChatImageAttachment>? images, string? provider, string? model,
        Action<string>? onProgress = null, CancellationToken ct = default);

    /// <summary>
    /// Clears the conversation so the next question starts fresh.
    /// </summary>
    void Reset();
}
