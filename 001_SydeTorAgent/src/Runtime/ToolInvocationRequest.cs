using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Tool-plane invocation request: tool + effective side effect + input +
/// conversation context. The optional <see cref="Transcript"/> and
/// <see cref="SystemPrompt"/> fields carry conversation context for backends
/// that use it.
/// </summary>
public sealed record ToolInvocationRequest(
    string ToolId,
    ToolSideEffect EffectiveSideEffect,
    object? Input,
    string? ConversationId,
    IReadOnlyList<ChatMessage>? Transcript = null,
    string? SystemPrompt = null);
