/*
 * Turns each engine chat event into zero, one or two runtime turn events, and stamps every event
 * it produces with the turn id from the mapping context. Map is a lazy iterator, so nothing runs
 * until the caller enumerates the result. A held route outcome becomes an error of kind
 * RecoveryUnavailable. Tool inputs are deep-cloned. A completion with no duration falls back to
 * the time elapsed since the turn started. A static helper hands a failure to the engine's
 * terminal-failure classifier to decide whether it is a route-policy block.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Adapts the agent's <see cref="AgentChatEvent"/> stream (<c>ToolUseEngine</c>)
/// to the runtime's <see cref="TurnEvent"/> stream.
/// </summary>
public sealed class TurnEventMapper : ITurnEventMapper
{
    /// <summary>
    /// The body is an iterator, so the pattern match runs on first enumeration. Nothing follows the
    /// switch, so a plain break ends the sequence just as yield break does.
    /// </summary>
    public IEnumerable<TurnEvent> Map(AgentChatEvent engineEvent, TurnMappingContext context)
    {
        switch (engineEvent)
        {
            // Nothing is yielded from the held event itself, so callers see only the error.
            case RouteContinuationHeldEvent held:
                // A held receipt is always reported as an error.
                yield return new TurnErrored(context.TurnId, held.Reason)
                {
                    ErrorKind = TurnErrorKind.RecoveryUnavailable
                };
                yield break;

            // The switch receipt is reported in every case, and only a Held status adds a second
            // event after it.
            case RouteSwitchBoundaryEvent change:
                yield return new TurnRouteSwitchChanged(context.TurnId, change.Receipt);
                if (change.Receipt.Status != RouteSwitchStatus.Held)
                {
                    yield break;
                }

                // A held receipt with no reason still produces an error, using a generic message.
                yield return new TurnErrored(
                    context.TurnId,
                    change.Receipt.Reason ?? "The route switch needs attention.")
                {
                    ErrorKind = TurnErrorKind.RecoveryUnavailable
                };
                yield break;

            // Token counts pass through unchanged, and the Estimated flag is carried over as an
            // init property.
            case UsageReportedEvent usage:
                yield return new TurnUsageReported(
                    context.TurnId,
                    usage.Provider,
                    usage.Model,
                    usage.InputTokens,
                    usage.OutputTokens,
                    usage.CachedInputTokens)
                {
                    Estimated = usage.Estimated,
                };
                break;

            // The appended user message yields nothing, so it is not echoed into the turn stream.
            case UserMessageAppendedEvent:
                break;
            case AssistantTextEvent assistantText:
                yield return new TextChunk(context.TurnId, assistantText.Text);
                break;
            case AgentStatusEvent status:
                // Leading and trailing whitespace is trimmed here, while assistant text and
                // reasoning chunks are passed through as received.
                yield return new Thinking(context.TurnId, status.Text.Trim());
                break;
            case AssistantReasoningEvent reasoning:
                yield return new ReasoningChunk(context.TurnId, reasoning.Text);
                break;
            case ToolCallStartedEvent started:
                // The input is deep-cloned so the turn event does not share the engine's
                // JsonObject. A null input becomes an empty object. SideEffect stays null when
                // there is no dispatch plan.
                yield return new ToolCallStarted(
                    context.TurnId,
                    started.Id,
                    started.Name,
                    started.Input?.DeepClone() as JsonObject ?? new JsonObject())
                {
                    SideEffect = started.DispatchPlan?.SideEffect,
                };
                break;
            case ToolCallCompletedEvent completed:
                {
                    // When the engine gives no Elapsed, the whole turn's age is used instead. For
                    // example, a call that took 2 seconds in a turn that began 7 seconds ago
                    // reports 7 seconds.
                    yield return new ToolCallCompleted(
                        context.TurnId,
                        completed.Id,
                        completed.Name,
                        completed.Result,
                        completed.IsError,
                        completed.Elapsed ?? DateTime.UtcNow - context.TurnStartUtc)
                    {
                        WasDispatched = completed.WasDispatched,
                        LocalProcessCompleted = completed.LocalProcessCompleted,
                        WorkspaceChangeObserved = completed.WorkspaceChangeObserved,
                        PermissionDeniedByUser = completed.PermissionDeniedByUser,
                        SideEffect = completed.DispatchPlan?.SideEffect,
                    };
                    break;
                }
            case SteeringDeliveryChangedEvent delivery:
                // The delivery enum is converted to its name string, and the other receipt fields
                // are copied as they are.
                yield return new TurnSteeringDeliveryChanged(
                    context.TurnId,
                    delivery.Receipt.Id,
                    delivery.Receipt.Delivery.ToString(),
                    delivery.Receipt.ProviderSteeringId,
                    delivery.Receipt.ResponseId,
                    delivery.Receipt.Reason);
                break;
            case SteeringAppliedEvent applied:
                yield return new TurnSteeringApplied(context.TurnId, applied.SteeringId);
                break;
            case AdaptiveReasoningChangedEvent adaptive:
                yield return new AdaptiveReasoningChanged(
                    context.TurnId,
                    adaptive.DecisionId,
                    adaptive.Action,
                    adaptive.Outcome,
                    adaptive.Reason,
                    adaptive.PreviousProvider,
                    adaptive.PreviousModel,
                    adaptive.Provider,
                    adaptive.Model,
                    adaptive.Effort);
                break;
            case WorkingContextContinuationEvent continuation:
                yield return new WorkingContextContinuation(
                    context.TurnId,
                    continuation.Generation,
                    continuation.Mode,
                    continuation.Reason);
                break;
            case WorkingContextCompactionStartedEvent started:
                yield return new WorkingContextCompactionStarted(
                    context.TurnId,
                    started.Reason,
                    started.OriginalCharacters);
                break;
            case WorkingContextCompactionCompletedEvent completed:
                yield return new WorkingContextCompactionCompleted(
                    context.TurnId,
                    completed.Reason,
                    completed.OriginalCharacters,
                    completed.CompactedCharacters,
                    completed.CompactedMessageCount,
                    completed.UsedDeterministicFallback,
                    completed.Applied);
                break;
            case FinishedEvent finished:
                // TurnStartUtc is a UTC instant, so the duration is measured
                // against DateTime.UtcNow.
                yield return new TurnCompleted(
                    context.TurnId,
                    finished.FinalText,
                    DateTime.UtcNow - context.TurnStartUtc);
                break;
            // Only FailureCategory is copied here, and ErrorKind is left at its default, unlike
            // the two held-route branches above.
            case ErroredEvent errored:
                yield return new TurnErrored(context.TurnId, errored.Message)
                {
                    FailureCategory = errored.FailureCategory,
                };
                break;
            default:
                // Event types this adapter does not model produce no turn event.
                yield break;
        }
    }

    /// <summary>
    /// True when the failure, or one it wraps, is a routing-policy block: a terminal decision of
    /// the route policy rather than a model or transport failure.
    /// </summary>
    public static bool ContainsRoutePolicyBlock(Exception? failure) =>
        ToolUseAgentEngine.ClassifyTerminalFailure(failure) == SydeTor.Abstractions.LlmRouting.LlmFailureCategory.RoutingPolicyBlocked;
}
