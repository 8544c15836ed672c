/*
 * Defines an extractor that builds a JSON metadata object from a finished turn's text, tool calls
 * and optional context.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Runtime;

public interface IAgentTurnMetadataExtractor
{
    JsonObject Extract(AgentTurnMetadataContext context);

    public Task<JsonObject> ExtractAsync(
        AgentTurnMetadataContext context,
        CancellationToken ct = default)
    {
        // Cancellation is checked once, before the synchronous Extract runs.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Extract(context));
    }
}

/// <summary>
/// SystemPrompt and AllowedSourceAccountIds are null when callers omit them.
/// </summary>
public sealed record AgentTurnMetadataContext(
    string ConversationId,
    Guid TurnRowId,
    string FinalText,
    IReadOnlyList<ToolCallCompleted> ToolCalls,
    string? SystemPrompt = null,
    IReadOnlySet<Guid>? AllowedSourceAccountIds = null);
