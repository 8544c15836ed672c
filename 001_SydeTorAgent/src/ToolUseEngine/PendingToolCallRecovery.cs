/*
 * Closes tool calls that a transcript left without a result, after a crash or a user stop, by
 * adding one error tool result for each open call. The wording depends on the journal record for
 * each call. Whether the call was handed to its tool, and whether that tool only reads, decide
 * between saying nothing ran, saying a read-only call may simply be repeated, or saying the
 * outcome is unknown.
 */
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// One journal entry per requested call. StartedUtc stays null until the call is handed to its
/// tool, and that is what separates a call that never ran from one whose outcome is unknown.
/// </summary>
public sealed record PendingToolCall(
    string CallId,
    string ToolName,
    string InputJson,
    ToolSideEffect? SideEffect,
    DateTimeOffset RequestedUtc,
    DateTimeOffset? StartedUtc = null);

/// <summary>
/// Builds error tool results that close tool calls left unresolved in a transcript.
/// </summary>
public static class PendingToolCallRecovery
{
    /// <summary>
    /// Each text has a Stopped variant, used when the user ended the turn rather than the session
    /// ending unexpectedly.
    /// </summary>
    public const string NotStartedText =
        "Not run: the previous session ended before this call was handed to its tool. "
        + "Nothing was executed. Repeat it if it is still needed.";

    public const string OutcomeUnknownText =
        "Not completed: the previous session ended after this call started but before its result was recorded. "
        + "Its outcome is unknown. It may have changed files, git state, or external systems, so inspect the "
        + "current state before repeating it, and do not repeat it blindly.";

    public const string OutcomeUnknownReadOnlyText =
        "Not completed: the previous session ended after this call started but before its result was recorded. "
        + "The tool only reads, so repeating it is safe if its result is still needed.";

    public const string StoppedNotStartedText =
        "Not run: the turn was stopped before this call was handed to its tool. "
        + "Nothing was executed. Repeat it only if it is still needed and the user asks to continue.";

    public const string StoppedOutcomeUnknownText =
        "Not completed: the turn was stopped while this call was in progress. Its outcome is unknown. "
        + "It may have changed files, git state, or external systems, so inspect the current state before repeating it.";

    public const string StoppedOutcomeUnknownReadOnlyText =
        "Not completed: the turn was stopped while this call was in progress. The tool only reads, so repeating it is "
        + "safe if its result is still needed.";

    public static IReadOnlyList<ChatMessage> BuildRepairMessages(
        IReadOnlyList<ChatMessage>? transcript,
        IReadOnlyList<PendingToolCall>? pending,
        PendingToolCallCloseCause cause = PendingToolCallCloseCause.Interrupted)
    {
        // The whole transcript is scanned from index 0. When no call is left open, an empty list
        // is returned and the journal is not read.
        var unresolved = TranscriptToolResultRepair.FindUnresolvedToolUses(transcript, 0);
        if (unresolved.Count == 0)
        {
            return Array.Empty<ChatMessage>();
        }

        var byId = new Dictionary<string, PendingToolCall>(StringComparer.Ordinal);
        foreach (var record in pending ?? Array.Empty<PendingToolCall>())
        {
            // A later record with the same id overwrites an earlier one.
            byId[record.CallId] = record;
        }

        var messages = new List<ChatMessage>(unresolved.Count);
        foreach (var call in unresolved)
        {
            // A call with no id is matched and answered under an empty id.
            var callId = call.Id ?? string.Empty;
            var text = DescribeOutcome(
                byId.GetValueOrDefault(callId), pending is not null, cause);
            messages.Add(new ChatMessage(
                ChatRole.Tool,
                new[] { new ToolResultPart(callId, text, IsError: true) }));
        }

        return messages;
    }

    /// <summary>
    /// Records are built unstarted, with one shared request time and the side effect looked up by
    /// tool name. A null input is stored as {}.
    /// </summary>
    public static IReadOnlyList<PendingToolCall> Describe(
        IEnumerable<ToolUsePart> calls,
        Func<string, ToolSideEffect?> sideEffectOf,
        DateTimeOffset requestedUtc)=>calls.Select(call=>new PendingToolCall(
            call.Id,call.Name,((JsonNode?)call.Input??new JsonObject()).ToJsonString(),
            sideEffectOf(call.Name),requestedUtc)).ToArray();

    internal static string DescribeOutcome(
        PendingToolCall? record,
        bool hasJournal,
        PendingToolCallCloseCause cause = PendingToolCallCloseCause.Interrupted)
    {
        var stopped = cause == PendingToolCallCloseCause.Stopped;
        // Without a record nothing shows the call never started, so the text assumes it may have
        // run.
        if (!hasJournal || record is null)
        {
            return stopped ? StoppedOutcomeUnknownText : OutcomeUnknownText;
        }

        if (!record.StartedUtc.HasValue)
        {
            return stopped ? StoppedNotStartedText : NotStartedText;
        }

        // For example, a started read-only call under Stopped gives
        // StoppedOutcomeUnknownReadOnlyText. A null side effect falls through to the plain unknown
        // text.
        if (record.SideEffect == ToolSideEffect.ReadOnly)
        {
            return stopped ? StoppedOutcomeUnknownReadOnlyText : OutcomeUnknownReadOnlyText;
        }

        return stopped ? StoppedOutcomeUnknownText : OutcomeUnknownText;
    }
}
