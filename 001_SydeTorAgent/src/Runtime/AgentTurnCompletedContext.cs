/*
 * Describes the outcome of one finished agent turn: its identifiers, provider and model, final
 * text, completed tool calls, prompt and metadata JSON.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Omitted trailing values default to null, false and Interactive.
/// </summary>
public sealed record AgentTurnCompletedContext(
    string ConversationId,
    Guid TurnRowId,
    Guid ProfileId,
    string Provider,
    string Model,
    string FinalText,
    IReadOnlyList<ToolCallCompleted> ToolCalls,
    string SystemPrompt,
    string MetadataJson,
    string? UserMessage = null,
    bool UserInterventionObserved = false,
    LlmInteractivity Interactivity = LlmInteractivity.Interactive);
