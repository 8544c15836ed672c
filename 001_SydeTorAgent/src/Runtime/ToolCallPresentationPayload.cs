/*
 * Immutable records describing how a tool call is displayed: which call it is, its state and
 * elapsed time, and an optional input and result payload.
 */
namespace SydeTor.Agent.Runtime;

/// <summary>Immutable display-state records for a tool call.</summary>
public sealed record ToolCallPresentationIdentity(string ConversationId, Guid? ProfileId, Guid TurnId, string ToolCallId, string ToolName);
public sealed record ToolCallPresentationHeader(ToolCallPresentationIdentity Identity, ToolCallPresentationState State, TimeSpan? Elapsed);
public sealed record ToolCallPresentationPayload(bool Available, string? InputJson, string? Result)
{
    /// <summary>
    /// A shared instance that has no input and no result.
    /// </summary>
    public static ToolCallPresentationPayload Unavailable { get; } = new(false, null, null);
}
