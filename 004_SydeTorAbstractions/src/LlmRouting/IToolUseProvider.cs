namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Provider capability for running a tool-use conversation against a model.
///
/// Contrast with <see cref="ILlmProvider"/>: that interface is text-in /
/// text-out and has no concept of tool catalogs, finish reasons, or
/// tool-result feedback. Adapters that support tool calling implement
/// this separate interface.
/// </summary>
public interface IToolUseProvider
{
    /// <summary>
    /// Provider name — "anthropic", "openai", "ollama", etc. Matches the
    /// ProviderName convention on ILlmProvider so registries can dispatch
    /// on the same keys.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Run one round-trip: send messages + tool catalog to the model,
    /// return text and/or proposed tool calls plus a finish reason.
    /// Adapters return an error result (Success=false) rather than thrown
    /// exceptions on API errors.
    /// </summary>
    Task<ChatToolUseResponse> ChatAsync(
        ChatToolUseRequest request,
        CancellationToken ct);

    /// <summary>
    /// Streaming variant — emits incremental text + tool-call events as
    /// the model produces them. Providers that don't support streaming
    /// can implement this by invoking ChatAsync and yielding the full
    /// response as a single event.
    /// </summary>
    IAsyncEnumerable<ToolUseStreamEvent> StreamAsync(
        ChatToolUseRequest request,
        CancellationToken ct);
}
