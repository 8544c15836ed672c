/*
 * Builds display headers for the tool calls of one conversation turn from ledger items, then
 * recovers each call's input and result text from stored chat messages. Project groups tool-call
 * start and completion events by call id and gives a call Succeeded or Failed, with its elapsed
 * time, only when strict sequence and identity checks hold; otherwise the state is Unknown.
 * Decode, called directly or through DecodeStored after raw rows are validated, pairs a header
 * with one matching tool-use part and one matching tool-result part. It returns Unavailable on any
 * mismatch, on an Unknown header, or on oversize text, and applies scrub only on success.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Finds terminal tool-call projections with explicit replay context. Durable
/// conversation timestamps are advisory; exact turn-started, tool-started and
/// completion sequences retain the authoritative timing facts.
/// </summary>
public static class ToolCallPresentation
{
    public static ToolCallPresentationPayload DecodeStored(ToolCallPresentationHeader header,
        IEnumerable<(string Role, string Json)> rows, Func<string, string> scrub)
    { var messages = new List<ChatMessage>(); var bytes = 0;
        // Limits are 10,000 rows and 8,388,608 JSON characters in total, counted as string length.
        // The first row that breaks a limit, has another role, or is not a JSON array makes the
        // whole payload Unavailable.
        try { foreach (var row in rows) { if (messages.Count >= 10_000 || (bytes += row.Json.Length) > 8_388_608 || row.Role is not ("user" or "assistant" or "tool" or "system") || JsonNode.Parse(row.Json) is not JsonArray parts) return ToolCallPresentationPayload.Unavailable;
                foreach (var node in parts) { if (node is not JsonObject part) return ToolCallPresentationPayload.Unavailable;
                    // Tool-use parts need string id and name and an object input. Tool-result
                    // parts need string tool_use_id and content and a boolean is_error. Other part
                    // types pass unchecked.
                    if ((string?)part["type"] == "tool_use" && (part["id"] is not JsonValue id || !id.TryGetValue<string>(out _) || part["name"] is not JsonValue name || !name.TryGetValue<string>(out _) || part["input"] is not JsonObject)) return ToolCallPresentationPayload.Unavailable;
                    if ((string?)part["type"] == "tool_result" && (part["tool_use_id"] is not JsonValue result || !result.TryGetValue<string>(out _) || part["content"] is not JsonValue content || !content.TryGetValue<string>(out _) || part["is_error"] is not JsonValue err || !err.TryGetValue<bool>(out _))) return ToolCallPresentationPayload.Unavailable; }
                // A parse or deserialize failure of these three exception kinds maps to
                // Unavailable instead of propagating.
                messages.Add(new(ChatTranscriptJson.RoleFromString(row.Role), ChatTranscriptJson.Deserialize(row.Json))); } return Decode(header, messages, scrub); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { return ToolCallPresentationPayload.Unavailable; } }
    public static IReadOnlyList<ToolCallPresentationHeader> Project(string conversationId, Guid? profileId, Guid turnId, IEnumerable<AgentThreadItem> items)
    {
        // Items are materialized once because they are scanned for anchors, for grouping, and
        // again per group.
        var all = items.ToArray();
        // A durable message timestamp is advisory here: store-first ordering can
        // advance it past the ledger, so exact turn-started sequences define the
        // authoritative duration anchors below.
        var anchors = all.Where(x => x.ThreadId == conversationId && x.TurnId == turnId && x.Kind == AgentThreadItemKind.TurnStarted && x.Event is TurnStarted).ToArray();
        // Ordering by Sequence before grouping makes group.First() the earliest event. Calls with
        // a blank or missing id are dropped.
        return all.Where(x => x.ThreadId == conversationId && x.TurnId == turnId && ((x.Kind == AgentThreadItemKind.ToolCallStarted && x.Event is ToolCallStarted) || (x.Kind == AgentThreadItemKind.ToolCallCompleted && x.Event is ToolCallCompleted))).OrderBy(x => x.Sequence).GroupBy(x => CallId(x.Event), StringComparer.Ordinal).Where(g => !string.IsNullOrWhiteSpace(g.Key)).Select(group =>
        {
            var starts = group.Where(x => x.Event is ToolCallStarted).ToArray(); var completes = group.Where(x => x.Event is ToolCallCompleted).ToArray();
            // The name comes from the earliest event, whichever kind it is.
            var name = group.First().Event is ToolCallStarted s ? s.ToolName : group.First().Event is ToolCallCompleted c ? c.ToolName : "";
            var state = ToolCallPresentationState.Unknown; TimeSpan? elapsed = null;
            // A call with two starts, a missing completion, no anchor or two anchors, a profile
            // mismatch, or an id reused in another turn of this thread stays Unknown with null
            // elapsed.
            if (starts.Length == 1 && completes.Length == 1 && !string.IsNullOrWhiteSpace(name) && anchors.Length == 1 && anchors[0].Event is TurnStarted anchor &&
                !string.IsNullOrWhiteSpace(anchor.TurnId) && (profileId is not { } filter || anchor.ProfileId == filter)
                && anchors[0].Sequence < starts[0].Sequence && starts[0].Event.TurnId == anchor.TurnId
                && starts[0].Sequence < completes[0].Sequence && starts[0].Event.TurnId == completes[0].Event.TurnId
                && completes[0].Event is ToolCallCompleted done && done.WasDispatched && done.ToolName == name && done.Elapsed >= TimeSpan.Zero
                && all.All(x => x.ThreadId != conversationId || x.TurnId == turnId || CallId(x.Event) != group.Key))
            { state = done.IsError ? ToolCallPresentationState.Failed : ToolCallPresentationState.Succeeded; elapsed = done.Elapsed; }
            return new ToolCallPresentationHeader(new(conversationId, profileId, turnId, group.Key, name), state, elapsed); }).ToArray(); }

    /// <summary>
    /// Only start and completion events carry a call id. Any other event yields null.
    /// </summary>
    private static string? CallId(TurnEvent value) => value is ToolCallStarted s ? s.ToolCallId : value is ToolCallCompleted c ? c.ToolCallId : null;

    /// <summary>
    /// Decode walks the messages in order, so the result must come after its use.
    /// </summary>
    public static ToolCallPresentationPayload Decode(ToolCallPresentationHeader header, IEnumerable<ChatMessage> messages, Func<string, string> scrub)
    { if (header.State == ToolCallPresentationState.Unknown) return ToolCallPresentationPayload.Unavailable;
        ToolUsePart? use = null;
        ToolResultPart? result = null;
        string input;
        foreach (var message in messages)
        { foreach (var part in message.Parts)
            { if (part is ToolUsePart candidate && candidate.Id == header.Identity.ToolCallId)
                { if (use is not null || message.Role != ChatRole.Assistant || candidate.Name != header.Identity.ToolName) return ToolCallPresentationPayload.Unavailable; use = candidate; }
                // With a Failed header, a result whose IsError is false makes the payload
                // Unavailable.
                if (part is ToolResultPart candidate2 && candidate2.ToolUseId == header.Identity.ToolCallId)
                { if (result is not null || use is null || message.Role is not (ChatRole.User or ChatRole.Tool) || candidate2.IsError != (header.State == ToolCallPresentationState.Failed)) return ToolCallPresentationPayload.Unavailable;
                    result = candidate2; } } }
        // A tool use with no result, or no use at all, cannot be presented.
        if (use is null || result is null) return ToolCallPresentationPayload.Unavailable;
        input = use.Input.ToJsonString();
        // Each text may be at most 1,048,576 characters. The limit is checked before scrub, so
        // scrub never sees oversize text.
        return input.Length > 1_048_576 || result.Content.Length > 1_048_576 ? ToolCallPresentationPayload.Unavailable : new(true, scrub(input), scrub(result.Content));
    }
}
