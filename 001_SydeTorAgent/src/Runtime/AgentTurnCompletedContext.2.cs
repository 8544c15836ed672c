using System;
using System.Collections.Generic;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Immutable payload delivered after an agent turn completes.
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
    string? MetadataJson);

/// <summary>
/// Bag of one turn's metadata inputs. A metadata factory builds its metadata
/// JSON from these fields and returns it to the host which stamps it
/// onto the next request body.
///
/// <para><paramref name="TurnRowId"/> is the agent-runtime-issued turn id.
/// <paramref name="ConversationId"/> is the per-turn conversation id;
/// <paramref name="FinalText"/> the assistant text;
/// <paramref name="ToolCalls"/> the buffered tool-call records.</para>
///
/// <para><paramref name="SystemPrompt"/> carries the per-turn
/// system prompt the runtime composed for the LLM call.
/// <c>null</c> means the runtime has no prompt for this turn.</para>
/// </summary>
public sealed record AgentTurnMetadataContext(
    string ConversationId,
    Guid TurnRowId,
    string FinalText,
    IReadOnlyList<ToolCallCompleted> ToolCalls,
    string? SystemPrompt = null);
