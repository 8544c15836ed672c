/*
 * Maps each engine event of a turn to at most one engine-agnostic turn event, stamping it with the
 * context's turn id. Text, reasoning and tool events become chunks and tool records, while
 * finished and errored events become the terminal records.
 */
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Translates ToolUseEngine-specific events into the engine-agnostic TurnEvent vocabulary.
/// </summary>
public sealed class TurnEventMapper : ITurnEventMapper
{
    /// <summary>
    /// Because this is an iterator, nothing runs and no clock is read until the caller enumerates
    /// the result.
    /// </summary>
    public IEnumerable<TurnEvent> Map(AgentChatEvent engineEvent, TurnMappingContext context)
    {
        switch (engineEvent)
        {
            case UserMessageAppendedEvent:
                // The user prompt is not surfaced as a turn event.
                yield break;

            case AssistantTextEvent txt:
                yield return new TextChunk(context.TurnId, txt.Text);
                break;

            case AssistantReasoningEvent reason:
                yield return new ReasoningChunk(context.TurnId, reason.Text);
                break;

            case ToolCallStartedEvent started:
                // DeepClone returns a JsonNode, so the cast restores JsonObject; the event holds a
                // detached copy of the engine's input.
                yield return new ToolCallStarted(
                    context.TurnId,
                    started.Id,
                    started.Name,
                    (System.Text.Json.Nodes.JsonObject)started.Input.DeepClone());
                break;

            case ToolCallCompletedEvent comp:
                // Elapsed time since the turn started, not the tool's own runtime: a turn started
                // four seconds earlier gives four seconds.
                var durationAfterTool = DateTime.UtcNow - context.TurnStartUtc;
                yield return new ToolCallCompleted(context.TurnId, comp.Id, comp.Name, comp.Result, comp.IsError, durationAfterTool);
                break;

            case FinishedEvent fin:
                var durationAtFinished = DateTime.UtcNow - context.TurnStartUtc;
                yield return new TurnCompleted(context.TurnId, fin.FinalText, durationAtFinished);
                break;

            case ErroredEvent err:
                // Details is left at its null default.
                yield return new TurnErrored(context.TurnId, err.Message);
                break;

            default:
                // Unknown engine event — ignore.
                yield break;
        }
    }
}
