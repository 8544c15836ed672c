namespace SydeTor.Vibes.Agents;

/// <summary>
/// The outcome of one instruction-chat turn with an agent: its reply, any questions it asks back,
/// and the revised instruction it proposes (null when it proposes none).
/// </summary>
public sealed record VibeAgentChatResult(
    bool Success,
    string Reply,
    IReadOnlyList<string> Questions,
    string? RecipeText,
    string? ErrorMessage);

/// <summary>One message of the Vibe Assistant chat, from the user or from the assistant.</summary>
public sealed record VibeAssistantMessage(bool FromUser, string Text);

/// <summary>An answer about an app (see <see cref="IVibeAppConsult"/>).</summary>
public sealed record VibeConsultAnswer(string Answer);
