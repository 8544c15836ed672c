using System.Collections.Concurrent;
using System.Text.Json;

namespace SydeTor.Agent.ToolUseEngine;

public enum PendingToolCallCloseCause { Interrupted, Stopped }

/// <summary>
/// Durable decision record for consequential exact-tool calls. A requested or
/// started call without its later completion is unchanged. An outside validator
/// compares its current state with this requested or started record before continuing. The engine
/// cannot resume if the service terminates before the call's own completion
/// event is persisted.
/// </summary>
public interface IPendingToolCallJournal
{
    /// <summary>
    /// Calls are recorded as requested in a batch, then marked started one callId at a time.
    /// Recording must follow that order.
    /// </summary>
    Task RecordRequestedAsync(string conversationId,
        IReadOnlyList<PendingToolCall> calls, CancellationToken ct = default);
    Task RecordStartedAsync(string conversationId,
        string callId, CancellationToken ct = default);
    Task<IReadOnlyList<PendingToolCall>> LoadAsync(
        string conversationId, CancellationToken ct = default);
    /// <summary>
    /// Clearing removes every pending record for the conversation, not just a single call.
    /// </summary>
    Task ClearAsync(string conversationId, CancellationToken ct = default);
}
