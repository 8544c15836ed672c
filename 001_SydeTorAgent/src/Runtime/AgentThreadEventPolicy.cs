/*
 * Converts each turn stream event to a durable thread item kind and back, and guards the order in
 * which events may be stored for one turn. Freeze chains Normalize, Serialize and Deserialize.
 * Normalize blanks tool inputs, input fragments, tool results, permission function names and
 * unverified final text, and turns a reasoning chunk into a Thinking event with no content.
 * Serialize writes the event's runtime type, so the JSON keeps subtype members. The result is an
 * event holding only what the stored JSON holds. Equivalent treats two events as replay duplicates
 * when their types match and their serialized JSON is equal under ordinal comparison.
 * ValidateAppend enforces a single start, a single stream turn id and no appends after a terminal
 * status, and StatusAfter gives the status that a terminal event produces.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>Maps stream diagnostics into an explicit durable thread grammar.</summary>
public static class AgentThreadEventPolicy
{
    /// <summary>Returns the durable kind without forcing persistence of model reasoning.</summary>
    public static AgentThreadItemKind GetKind(TurnEvent value) => value switch
    {
        TurnStarted => AgentThreadItemKind.TurnStarted,
        TextChunk => AgentThreadItemKind.TextChunk,
        ReasoningChunk => AgentThreadItemKind.ReasoningActivity,
        ToolCallStarted => AgentThreadItemKind.ToolCallStarted,
        ToolCallInputDelta => AgentThreadItemKind.ToolCallInputDelta,
        ToolCallCompleted => AgentThreadItemKind.ToolCallCompleted,
        Thinking => AgentThreadItemKind.Thinking,
        PermissionRequested => AgentThreadItemKind.PermissionRequested,
        TurnSteeringAccepted => AgentThreadItemKind.SteeringAccepted,
        TurnSteeringDeliveryChanged => AgentThreadItemKind.SteeringDeliveryChanged,
        WorkingContextContinuation => AgentThreadItemKind.WorkingContextContinuation,
        AdaptiveReasoningChanged => AgentThreadItemKind.AdaptiveReasoningChanged,
        TurnUsageReported => AgentThreadItemKind.UsageReported,
        TurnSteeringApplied => AgentThreadItemKind.SteeringApplied,
        TurnRouteSwitchChanged => AgentThreadItemKind.RouteSwitchChanged,
        TurnSteeringDeferred => AgentThreadItemKind.SteeringDeferred,
        WorkingContextCompactionStarted => AgentThreadItemKind.WorkingContextCompactionStarted,
        WorkingContextCompactionCompleted => AgentThreadItemKind.WorkingContextCompactionCompleted,
        TurnCompleted => AgentThreadItemKind.TurnCompleted,
        TurnErrored => AgentThreadItemKind.TurnErrored,
        TurnAbandoned => AgentThreadItemKind.TurnAbandoned,
        _ => throw new NotSupportedException($"Turn event type '{value.GetType().FullName}' has no durable item mapping.")
    };

    /// <summary>Removes non-persistable diagnostic material before validation and storage.</summary>
    public static TurnEvent Normalize(TurnEvent value) => value switch
    {
        ReasoningChunk chunk => new Thinking(chunk.TurnId, null),
        ToolCallStarted started => started with { Input = new JsonObject() },
        ToolCallInputDelta delta => delta with { JsonFragment = string.Empty },
        ToolCallCompleted completed => completed with { Result = string.Empty },
        TurnErrored errored => errored with { UnverifiedFinalText = null },
        PermissionRequested request => request with
        {
            FunctionName = string.Empty,
            Permissions = request.Permissions.ToArray(),
            PermissionLevels = request.PermissionLevels.ToArray()
        },
        _ => value
    };

    /// <summary>Canonically serializes one instant in the turn's ordered history.</summary>
    public static string Serialize(TurnEvent value) => JsonSerializer.Serialize(value, value.GetType(), Json);

    /// <summary>Returns an independent value that is exactly as durable as the value just appended.</summary>
    public static TurnEvent Freeze(TurnEvent value) => Deserialize(GetKind(value), Serialize(Normalize(value)));

    /// <summary>Whether two instants have the same projected identity/value and are replay duplicates.</summary>
    public static bool Equivalent(TurnEvent left, TurnEvent right) =>
        left.GetType() == right.GetType()
        && string.Equals(Serialize(left), Serialize(right), StringComparison.Ordinal);

    /// <summary>Restores exactly one persisted instant for projection or eventual replay.</summary>
    public static TurnEvent Deserialize(AgentThreadItemKind kind, string json) => kind switch
    {
        AgentThreadItemKind.TurnStarted => Read<TurnStarted>(json),
        AgentThreadItemKind.TextChunk => Read<TextChunk>(json),
        AgentThreadItemKind.ReasoningActivity or AgentThreadItemKind.Thinking => Read<Thinking>(json),
        AgentThreadItemKind.ToolCallStarted => Read<ToolCallStarted>(json),
        AgentThreadItemKind.ToolCallInputDelta => Read<ToolCallInputDelta>(json),
        AgentThreadItemKind.ToolCallCompleted => Read<ToolCallCompleted>(json),
        AgentThreadItemKind.PermissionRequested => Read<PermissionRequested>(json),
        AgentThreadItemKind.SteeringAccepted => Read<TurnSteeringAccepted>(json),
        AgentThreadItemKind.SteeringDeliveryChanged => Read<TurnSteeringDeliveryChanged>(json),
        AgentThreadItemKind.WorkingContextContinuation => Read<WorkingContextContinuation>(json),
        AgentThreadItemKind.AdaptiveReasoningChanged => Read<AdaptiveReasoningChanged>(json),
        AgentThreadItemKind.UsageReported => Read<TurnUsageReported>(json),
        AgentThreadItemKind.SteeringApplied => Read<TurnSteeringApplied>(json),
        AgentThreadItemKind.SteeringDeferred => Read<TurnSteeringDeferred>(json),
        AgentThreadItemKind.WorkingContextCompactionStarted => Read<WorkingContextCompactionStarted>(json),
        AgentThreadItemKind.WorkingContextCompactionCompleted => Read<WorkingContextCompactionCompleted>(json),
        AgentThreadItemKind.TurnCompleted => Read<TurnCompleted>(json),
        AgentThreadItemKind.RouteSwitchChanged => Read<TurnRouteSwitchChanged>(json),
        AgentThreadItemKind.TurnErrored => Read<TurnErrored>(json),
        AgentThreadItemKind.TurnAbandoned => Read<TurnAbandoned>(json),
        _ => throw new InvalidOperationException($"Unknown durable agent-thread item kind '{kind}'.")
    };

    /// <summary>
    /// Reads into the exact subtype chosen by Deserialize, using the same options as Serialize so
    /// the property names match. A stored JSON literal null would deserialize to null, so it raises
    /// an error here instead of returning a null event.
    /// </summary>
    private static T Read<T>(string json) where T : TurnEvent => JsonSerializer.Deserialize<T>(json, Json)
        ?? throw new InvalidOperationException($"Stored agent-thread item could not be read as {typeof(T).Name}.");

    /// <summary>Rejects an append that would break the turn's single-start, single-stream, single-terminal grammar.</summary>
    public static void ValidateAppend(AgentThreadTurnSnapshot? existing, Guid turnId, TurnEvent value)
    {
        // With no snapshot, nothing has been stored for this turn yet, so only a start event can
        // open it.
        if (existing is null)
        {
            // A null value, or any event type other than TurnStarted, is rejected as the first
            // append.
            if (value is null or not TurnStarted)
                throw new InvalidOperationException($"Durable turn '{turnId}' must begin with a TurnStarted event.");
            // A valid first start returns here, because the remaining checks need a stored
            // snapshot to compare against.
            return;
        }
        // Each later event must carry exactly the stream turn id recorded in the snapshot,
        // compared case-sensitively. For example, if "a1" is stored, an event from "A1" is
        // refused.
        if (!string.Equals(existing.StreamTurnId, value.TurnId, StringComparison.Ordinal))
        {
            // This check runs before the status check, so a foreign stream id is reported as a
            // binding conflict even when the turn has already ended.
            throw new InvalidOperationException($"Durable turn '{turnId}' is already bound to stream turn '{existing.StreamTurnId}'.");
        }
        // A nonzero FirstSequence is treated as proof that a start was already stored, so a second
        // TurnStarted with the same stream id is refused. When FirstSequence is 0, a start passes
        // this check.
        if (value is TurnStarted && existing.FirstSequence != 0)
            throw new InvalidOperationException($"Durable turn '{turnId}' already has a start event.");
        // Only a Running turn accepts appends. Once the turn is Completed, Failed or Abandoned,
        // any further event, including a repeated terminal event, throws with the kind GetKind
        // gives that event.
        if (existing.Status != AgentThreadTurnStatus.Running)
            throw new InvalidOperationException($"Cannot append '{GetKind(value)}' after durable turn '{turnId}' reached '{existing.Status}'.");
    }

    /// <summary>Maps terminal diagnostics onto the thread's single-terminal invariant.</summary>
    public static AgentThreadTurnStatus StatusAfter(TurnEvent value) => value switch
    {
        TurnCompleted => AgentThreadTurnStatus.Completed,
        TurnErrored => AgentThreadTurnStatus.Failed,
        TurnAbandoned => AgentThreadTurnStatus.Abandoned,
        _ => AgentThreadTurnStatus.Running
    };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Serialize and Read share
    /// this one instance, so stored JSON round-trips and the comparison in Equivalent stays
    /// consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
