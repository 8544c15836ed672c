using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// One tool call, as recorded in the session journal.
/// </summary>
/// <remarks>
/// <para>
/// The call is recorded in two steps. <c>CallId</c>, <c>ToolName</c>, <c>InputJson</c>,
/// <c>SideEffect</c> and <c>RequestedUtc</c> are written before the call is handed
/// to its tool. <c>StartedUtc</c> is written immediately before execution begins.
/// </para>
/// <para>
/// Recovery distinguishes the ambiguous half-written state by that presence, not by
/// the side effect's nullability, because a newly created record can hold <c>null</c> while
/// carrying a request timestamp.
/// </para>
/// </remarks>
/// <param name="StartedUtc">
/// Set immediately before execution begins. A record whose this is set but which holds
/// no result was interrupted mid-execution and its outcome is unknown; a record whose
/// this is unset was never handed to its tool and nothing was executed.
/// </param>
public sealed record PendingToolCall(
    string CallId,
    string ToolName,
    string InputJson,
    ToolSideEffect? SideEffect,
    System.DateTimeOffset RequestedUtc,
    System.DateTimeOffset? StartedUtc = null);

/// <summary>What the agent loop does with calls whose results were never recorded.</summary>
/// <remarks>
/// <para>
/// An assistant turn containing tool uses must be followed by one tool result per use,
/// answering the calls in order. Anthropic rejects the whole transcript on the next call
/// with HTTP 400 when that pairing is missing.
/// </para>
/// <para>
/// A session can end with calls unanswered: the previous process was interrupted
/// mid-turn, or dispatch threw, and the transcript holds the assistant's intent with
/// no results recorded. Pairing every unfinished call with an error result is what
/// keeps the next request valid instead of failing as a 400.
/// </para>
/// <para>
/// Where the loop kept a journal, it recorded enough to say which case it was. A call
/// that was handed to its tool is a call that may have already changed the repository,
/// and <see cref="IToolSideEffects"/> exists precisely so the loop knows that; saying
/// such a call "did not run, repeat it" would send the model straight back into the
/// state it was interrupted in.
/// </para>
/// <para>
/// The wording therefore splits three ways: a call that was never handed to its tool,
/// a call that may have changed state, and a call whose tool declared itself read-only,
/// so repeating it is safe. Each comes in two forms, one for an abandoned session and one
/// for a stopped turn. These sentences are model-visible, so the wording is exact.
/// </para>
/// </remarks>
public static class PendingToolCallRecovery
{
    /// <summary>
    /// A call the journal recorded but that never returned a result, whose tool ran
    /// nothing: the session was cut off before handing the call to its tool.
    /// Recovery-visible exact wording.
    /// </summary>
    public const string NotStartedText =
        "Not run: the previous session ended before this call was handed to its tool. " +
        "Nothing was executed. Repeat it if it is still needed.";

    /// <summary>
    /// A mutating call the journal recorded after the tool may already have begun
    /// executing: the result is unknown. Recovery-visible exact wording.
    /// </summary>
    public const string OutcomeUnknownText =
        "Not completed: the previous session ended after this call started but " +
        "before its result was recorded. Its outcome is unknown. It may have changed " +
        "files, git state, or external systems, so inspect the current state before " +
        "repeating it, and do not repeat it blindly.";

    /// <summary>
    /// A read-only call the journal recorded after its dispatch began but before its
    /// result had been recorded: <see cref="IToolSideEffects"/> declared it
    /// non-mutating, so nothing it could have done is left to inspect, and repeating
    /// it is safe. Recovery-visible exact wording.
    /// </summary>
    public const string OutcomeUnknownReadOnlyText =
        "Not completed: the previous session ended after this call started but " +
        "before its result was recorded. The tool only reads, so repeating it is " +
        "safe if its result is still needed.";

    /// <summary>
    /// A call the journal recorded but that never returned a result, whose tool ran
    /// nothing because the turn was stopped before the call was handed to its tool.
    /// Recovery-visible exact wording.
    /// </summary>
    public const string StoppedNotStartedText =
        "Not run: the turn was stopped before this call was handed to its tool. " +
        "Nothing was executed. Repeat it only if it is still needed and the user asks to continue.";

    /// <summary>
    /// A mutating call the journal recorded after its dispatch began but before its
    /// result was recorded, when the turn was stopped. Recovery-visible exact wording.
    /// </summary>
    public const string StoppedOutcomeUnknownText =
        "Not completed: the turn was stopped while this call was in progress. " +
        "Its outcome is unknown. It may have changed files, git state, or external " +
        "systems, so inspect the current state before repeating it.";

    /// <summary>
    /// A read-only call the journal recorded after its dispatch began but before its
    /// result was recorded, when the turn was stopped: <see cref="IToolSideEffects"/>
    /// declared it non-mutating, so repeating it is safe. Recovery-visible exact wording.
    /// </summary>
    public const string StoppedOutcomeUnknownReadOnlyText =
        "Not completed: the turn was stopped while this call was in progress. " +
        "The tool only reads, so repeating it is safe if its result is still needed.";

    /// <summary>
    /// The messages that pair every unanswered call in the transcript with an error
    /// result. Empty when nothing was left unanswered.
    /// </summary>
    /// <param name="pending">
    /// Calls the session journal recorded, keyed for outcome lookup, or <c>null</c> when no
    /// journal was kept. A row with <c>StartedUtc</c> set was handed to its tool; a row
    /// without it never was. A call with no row at all has an unknown outcome.
    /// </param>
    public static IReadOnlyList<ChatMessage> BuildRepairMessages(
        IReadOnlyList<ChatMessage> transcript,
        IReadOnlyList<PendingToolCall>? pending,
        PendingToolCallCloseCause cause = PendingToolCallCloseCause.Interrupted)
    {
        // Starts scanning from the first message, so any unanswered tool use anywhere in the
        // transcript gets an answer.
        IReadOnlyList<ToolUsePart> uses =
            TranscriptToolResultRepair.FindUnresolvedToolUses(transcript, 0);
        // Nothing is unanswered, so no repair messages are added.
        if (uses.Count == 0) return [];

        var byCallId = new Dictionary<string, PendingToolCall>(StringComparer.Ordinal);
        // Later rows overwrite earlier ones with the same call id, so the last recorded row for an
        // id wins.
        foreach (var call in pending ?? [])
            byCallId[call.CallId] = call;

        // Each unanswered use gets its own tool message, in the same order as the uses, which
        // keeps the one-result-per-use pairing.
        var messages = new List<ChatMessage>(uses.Count);
        foreach (var use in uses)
        {
            // A use with no id is answered under the empty id, and it can only match a journal row
            // that also has an empty id.
            string callId = use.Id ?? string.Empty;
            messages.Add(new ChatMessage(ChatRole.Tool, new ChatContentPart[]
            {
                new ToolResultPart(
                    callId,
                    DescribeOutcome(byCallId.GetValueOrDefault(callId), pending is not null, cause),
                    IsError: true),
            }));
        }
        // Every result is flagged as an error, so the model sees no success for any of these
        // calls.
        return messages;
    }

    /// <summary>
    /// The recovery-visible sentence describing one unanswered call.
    /// </summary>
    /// <param name="cause">
    /// What these calls are being paired for: the session was abandoned
    /// (<see cref="PendingToolCallCloseCause.Interrupted"/>) or the turn was stopped
    /// (<see cref="PendingToolCallCloseCause.Stopped"/>). It selects the wording, and
    /// only the wording: the started/not-started and readonly distinctions are the
    /// same classification either way.
    /// </param>
    internal static string DescribeOutcome(
        PendingToolCall? record,
        bool hasJournal,
        PendingToolCallCloseCause cause = PendingToolCallCloseCause.Interrupted)
    {
        // The cause changes only which set of sentences is chosen. The classification below is the
        // same either way.
        bool stopped = cause == PendingToolCallCloseCause.Stopped;
        // With no journal, or no row for this call, nothing rules out that the call ran, so the
        // cautious "may have changed state" wording is used.
        if (!hasJournal || record is null)
            return stopped ? StoppedOutcomeUnknownText : OutcomeUnknownText;

        // A row without a start time was never handed to its tool, so it is safe to say nothing
        // ran.
        if (record.StartedUtc is null)
            return stopped ? StoppedNotStartedText : NotStartedText;

        // Only an explicit read-only declaration gets the "safe to repeat" wording. A null side
        // effect is handled as possibly mutating.
        return record.SideEffect == ToolSideEffect.ReadOnly
            ? stopped ? StoppedOutcomeUnknownReadOnlyText : OutcomeUnknownReadOnlyText
            : stopped ? StoppedOutcomeUnknownText : OutcomeUnknownText;
    }

    /// <summary>
    /// Journals a batch of freshly parsed calls with the request timestamp, in order.
    /// </summary>
    /// <param name="sideEffectOf">Resolves a tool name to its recorded side effect.</param>
    /// <param name="requestedUtc">Timestamp shared by the whole batch.</param>
    public static IReadOnlyList<PendingToolCall> Describe(
        IEnumerable<ToolUsePart> calls,
        Func<string, ToolSideEffect?> sideEffectOf,
        DateTimeOffset requestedUtc)
        => [.. calls.Select(call => new PendingToolCall(
            call.Id, call.Name, (call.Input ?? new JsonObject()).ToJsonString(), sideEffectOf(call.Name), requestedUtc))];
}
