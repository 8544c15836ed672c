namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Exposes the full OpenAI-compatible chat-completions endpoint URL (including path)
/// for tool-use wire calls.
/// </summary>
public interface IOpenAiCompatibleToolUseEndpointProvider
{
    /// <summary>
    /// Full OpenAI-compatible chat-completions endpoint URL, e.g.
    /// "http://localhost:1234/v1/chat/completions".
    /// </summary>
    string ToolUseChatCompletionsEndpoint { get; }
}
