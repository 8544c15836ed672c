/*
 * Gates tool calls through an optional invocation guard and builds the permission, display name
 * and summary shown when a call needs approval. It also keeps transcripts within a model's context
 * window by trimming large tool results. Guard checks send the call's effective side effect, typed
 * input, transcript and system prompt to the guard. Read-only calls fail open when the guard
 * throws, while guarded calls escalate to explicit approval. Context fitting sizes the transcript,
 * replaces or shortens tool results above a floor, and cuts JSON results at element boundaries
 * before appending a partial-result marker. The remaining helpers parse provider errors and
 * discovered tool ids, and build single-line, secret-masked argument summaries for logs.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    /// <summary>
    /// A null result means the guard gave no decision for this call. A non-null result is a verdict
    /// to act on, either an allow, a denial, a recovery redirect or an escalation.
    /// </summary>
    private async Task<ToolGuardDecision?> CheckToolGuardAsync(
        AgentSession session,
        ToolDescriptor descriptor,
        object typedInput,
        CancellationToken ct)
    {
        if (_guard is null)
        {
            return null;
        }

        // The side effect is computed from the typed input, so the same tool can be read-only for
        // one call and writing for another. That value drives both the guard requirement and the
        // request sent to the guard.
        var effectiveSideEffect = descriptor.EffectiveSideEffect(typedInput);

        // Calls that do not require the invocation guard skip it entirely unless the guard opts in
        // to inspecting read-only calls.
        if (!descriptor.RequiresInvocationGuard(typedInput, effectiveSideEffect))
        {
            if (!_guard.InspectsReadOnlyCalls)
            {
                return null;
            }

            try
            {
                var verdict = await _guard.InspectAsync(
                    new ToolInvocationRequest(
                        descriptor.ToolId,
                        effectiveSideEffect,
                        typedInput,
                        session.ConversationId,
                        Transcript: session.Transcript,
                        Instructions: session.Profile.SystemPrompt)
                    {
                        ReadOnlyLoopCheckOnly = true
                    },
                    ct).ConfigureAwait(false);
                // Only a denial marked as a recovery redirect is passed back. An allow or a plain
                // denial becomes null, so this opt-in check can redirect a read-only call but
                // never blocks it outright.
                return verdict is { Allowed: false, IsRecoveryRedirect: true } ? verdict : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception guardError)
            {
                // Read-only inspection fails open: the failure is logged as a warning and the call
                // proceeds with no guard decision.
                _logger.LogWarning(
                    guardError,
                    "Opt-in read-only tool invocation guard threw for '{Tool}' (conversation {Conversation}, guard {Guard}); failing open.",
                    descriptor.ToolId,
                    session.ConversationId ?? "(none)",
                    _guard.GetType().Name);
                return null;
            }
        }

        try
        {
            // For calls that require the guard, its verdict is returned unchanged.
            return await _guard.InspectAsync(
                new ToolInvocationRequest(
                    descriptor.ToolId,
                    effectiveSideEffect,
                    typedInput,
                    session.ConversationId,
                    Transcript: session.Transcript,
                    Instructions: session.Profile.SystemPrompt),
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception guardError)
        {
            // Guarded calls fail closed: a guard exception is logged as an error and turned into
            // an escalation, so the call still needs explicit user approval.
            _logger.LogError(
                guardError,
                "Tool invocation guard threw for '{Tool}' (side effect {SideEffect}, conversation {Conversation}, guard {Guard}); escalating to explicit approval because the taint check did not run",
                descriptor.ToolId,
                effectiveSideEffect,
                session.ConversationId ?? "(none)",
                _guard.GetType().Name);
            return ToolGuardDecision.Escalate(
                "The safety guard that checks whether this action was authored by untrusted third-party content failed to run, so the call is unverified. Explicit user approval is required for this call.");
        }
    }

    /// <summary>
    /// A permission declared by the tool always wins. Otherwise the effective side effect picks a
    /// built-in permission, and ReadOnly or any unlisted value yields null, meaning no permission
    /// is requested.
    /// </summary>
    private static SkillPermission? BuildPermissionForTool(
        ToolDescriptor descriptor,
        ToolSideEffect effectiveSideEffect)
    {
        if (descriptor.Approval is { } declaredApproval)
        {
            return declaredApproval.Permission;
        }

        return effectiveSideEffect switch
        {
            ToolSideEffect.ReadOnly => null,
            ToolSideEffect.WritesLocal => new SkillPermission
            {
                PermissionId = "tool.write_local",
                Name = "Write Local Data",
                Description = "Create or modify local files, app data, settings, records, or artifacts.",
                Level = PermissionLevel.Sensitive
            },
            ToolSideEffect.ExternalSend => new SkillPermission
            {
                PermissionId = "tool.external_send",
                Name = "Send Data Externally",
                Description = "Send data to an external service, website, API, account, or browser session.",
                Level = PermissionLevel.ExternalSend
            },
            ToolSideEffect.Destructive => new SkillPermission
            {
                PermissionId = "tool.destructive",
                Name = "Run Destructive Tool",
                Description = "Perform irreversible or hard-delete operations.",
                Level = PermissionLevel.Destructive
            },
            ToolSideEffect.Exec => CodeExecutionPermission(),
            _ => null
        };
    }

    /// <summary>
    /// Exec calls are reported under their own permission id but share the Destructive level.
    /// </summary>
    private static SkillPermission CodeExecutionPermission()
    {
        return new SkillPermission
        {
            PermissionId = "tool.code.execute",
            Name = "Execute Code",
            Description = "Run generated or user-requested code through this app's tools.",
            Level = PermissionLevel.Destructive
        };
    }

    /// <summary>
    /// A non-empty display name declared by the tool wins. Otherwise a generic label per side
    /// effect is used, and ReadOnly or unlisted side effects fall back to the tool id.
    /// </summary>
    private static string ToolApprovalDisplayName(ToolDescriptor descriptor, ToolSideEffect effectiveSideEffect)
    {
        if (descriptor.Approval?.DisplayName is { Length: > 0 } declared)
        {
            return declared;
        }

        return effectiveSideEffect switch
        {
            ToolSideEffect.WritesLocal => "Local write tool",
            ToolSideEffect.ExternalSend => "External action tool",
            ToolSideEffect.Destructive => "Destructive tool",
            ToolSideEffect.Exec => "Execution tool",
            _ => descriptor.ToolId
        };
    }

    /// <summary>
    /// A tool-declared summarizer is tried first, and its text is capped at 180 characters. A null
    /// or empty summary falls through to the generic reflection-based summary.
    /// </summary>
    private static string BuildApprovalFunctionName(ToolDescriptor descriptor, object typedInput)
    {
        if (descriptor.Approval?.Summarize is { } summarize)
        {
            var declared = summarize(typedInput);
            if (declared is { Length: > 0 })
            {
                return TruncateValue(declared, 180);
            }
        }

        return BuildGenericApprovalFunctionName(descriptor, typedInput);
    }

    /// <summary>
    /// The suffix is added after the cut, so output can be up to three characters longer than max.
    /// For example, 200 characters with max 180 gives 180 characters plus "..." for 183 in total.
    /// </summary>
    private static string TruncateValue(string value, int max)
    {
        return value.Length > max ? value[..max] + "..." : value;
    }

    /// <summary>
    /// Tool-shape-agnostic fallback approval summary. A concrete tool author declares
    /// a higher-fidelity summary through <see cref="ToolApproval.Summarize"/>; this keeps
    /// the approval prompt informative for tools that have not yet declared one.
    /// </summary>
    private static string BuildGenericApprovalFunctionName(ToolDescriptor descriptor, object typedInput)
    {
        // List order is priority: the first listed property holding a non-blank string is used. A
        // property whose value is not a string, such as a list of recipients, is ignored because
        // the read yields null.
        var primary = ReadFirstStringProperty(typedInput, [
            "To",
            "Recipient",
            "Recipients",
            "TargetFolder",
            "Folder",
            "Destination",
            "Url",
            "Path",
            "FilePath",
            "TargetPath",
            "Title",
            "Name",
            "Provider",
            "Action",
            "Selector",
            "UserRequest"
        ]);

        if (!string.IsNullOrWhiteSpace(primary))
        {
            // Yields "toolId: value", where the value is capped at 140 characters plus "...". If
            // no listed property has text, the bare tool id is used.
            return $"{descriptor.ToolId}: {TruncateValue(primary, 140)}";
        }

        return descriptor.ToolId;
    }

    private static string? ReadFirstStringProperty(object input, IReadOnlyList<string> propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            var value = ReadStringProperty(input, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static string? ReadStringProperty(object input, string propertyName)
    {
        // Looks up a public property on the input's runtime type. A missing property or a
        // non-string value gives null, and blank text is also normalised to null.
        var value = input.GetType().GetProperty(propertyName)?.GetValue(input) as string;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Estimates request size in characters. Text parts count their length, Responses and tool-use
    /// parts count their serialized JSON length, images count base64 plus media type, and unknown
    /// part kinds count zero.
    /// </summary>
    internal static int CountTranscriptCharacters(IEnumerable<ChatMessage> transcript)
    {
        return transcript.Sum(message => message.Parts.Sum(part => part switch
        {
            TextPart text => text.Text.Length,
            ReasoningPart reasoning => reasoning.Text.Length,
            ResponsesReasoningPart responsesReasoning => responsesReasoning.Item.ToJsonString().Length,
            ResponsesCompactionPart compaction => compaction.Items.ToJsonString().Length,
            ResponsesOutputPart output => output.Items.ToJsonString().Length,
            ToolUsePart toolUse => toolUse.Id.Length + toolUse.Name.Length + toolUse.Input.ToJsonString().Length,
            ToolResultPart toolResult => toolResult.ToolUseId.Length + toolResult.Content.Length,
            ImagePart image => image.Base64Data.Length + image.MediaType.Length,
            _ => 0
        }));
    }

    /// <summary>
    /// Replaces every tool result longer than the fit floor in Tool-role messages with a fixed
    /// placeholder that tells the model to re-run the tool more narrowly. It returns the characters
    /// saved, computed as the original length minus the placeholder length.
    /// </summary>
    internal static int CompactToolResultsInPlace(IList<ChatMessage> transcript)
    {
        var saved = 0;
        for (var messageIndex = 0; messageIndex < transcript.Count; messageIndex++)
        {
            var message = transcript[messageIndex];
            if (message.Role != ChatRole.Tool)
            {
                continue;
            }

            var changed = false;
            // Parts are copied into a new list so unchanged parts keep their positions. Records
            // are replaced with `with` copies instead of being mutated.
            var parts = new List<ChatContentPart>(message.Parts.Count);
            foreach (var part in message.Parts)
            {
                if (part is ToolResultPart result && result.Content.Length > ContextFitFloorCharacters)
                {
                    var placeholder =
                        $"[earlier tool result compacted: {result.Content.Length} chars omitted to fit the context window. "
                        + "Re-run the tool with a narrower query (more specific filters, smaller LIMIT, fewer columns) if you still need this data.]";
                    saved += result.Content.Length - placeholder.Length;
                    parts.Add(result with { Content = placeholder });
                    changed = true;
                }
                else
                {
                    parts.Add(part);
                }
            }

            if (changed)
            {
                // The transcript slot is only reassigned when at least one part was compacted.
                transcript[messageIndex] = message with { Parts = parts };
            }
        }

        return saved;
    }

    /// <summary>
    /// Measures the most that fitting could reclaim: for each tool result and the mirrored
    /// evidence, only characters beyond the floor count. For example, with floor F, results of
    /// F+500 and F-100 characters contribute 500 and 0.
    /// </summary>
    internal static int ToolResultCharactersAboveFitFloor(IEnumerable<ChatMessage> transcript, string? mirroredEvidence = null)
    {
        return transcript
            .SelectMany(message => message.Parts)
            .OfType<ToolResultPart>()
            .Sum(part => Math.Max(0, part.Content.Length - ContextFitFloorCharacters))
            + Math.Max(0, (mirroredEvidence?.Length ?? 0) - ContextFitFloorCharacters);
    }

    /// <summary>
    /// Shortens in two passes. Results before the current turn are cut first and the mirror is left
    /// alone. Only if that does not cover the excess are current-turn results and the mirrored
    /// evidence cut for the remainder. It returns the characters saved and the possibly shortened
    /// mirror.
    /// </summary>
    internal static (int, string?) FitToolResultsToContextWindow(
        IList<ChatMessage> transcript,
        int currentTurnStart,
        int excessCharacters,
        string? mirroredEvidence = null)
    {
        if (excessCharacters <= 0)
        {
            return (0, mirroredEvidence);
        }

        // Clamping keeps an out-of-range turn start within the transcript bounds, so both ranges
        // stay valid.
        currentTurnStart = Math.Clamp(currentTurnStart, 0, transcript.Count);
        var saved = ShortenLargestToolResults(transcript, 0, currentTurnStart, excessCharacters, ref mirroredEvidence, includeMirror: false);
        if (saved < excessCharacters)
        {
            saved += ShortenLargestToolResults(transcript, currentTurnStart, transcript.Count, excessCharacters - saved, ref mirroredEvidence, includeMirror: true);
        }

        return (saved, mirroredEvidence);
    }

    /// <summary>
    /// Finds one common cap so that cutting every candidate above it saves about `needed`
    /// characters, cutting the largest results most. It returns the characters actually removed.
    /// </summary>
    private static int ShortenLargestToolResults(
        IList<ChatMessage> transcript,
        int from,
        int to,
        int needed,
        ref string? mirroredEvidence,
        bool includeMirror)
    {
        var candidates = new List<(int MessageIndex, int PartIndex, int Length)>();
        for (var messageIndex = from; messageIndex < to; messageIndex++)
        {
            var parts = transcript[messageIndex].Parts;
            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                if (parts[partIndex] is ToolResultPart result && result.Content.Length > ContextFitFloorCharacters)
                {
                    candidates.Add((messageIndex, partIndex, result.Content.Length));
                }
            }
        }

        if (includeMirror && mirroredEvidence is { } mirror && mirror.Length > ContextFitFloorCharacters)
        {
            // The (-1, -1) indices mark the mirrored evidence, which is not part of the
            // transcript.
            candidates.Add((-1, -1, mirror.Length));
        }

        if (candidates.Count == 0)
        {
            return 0;
        }

        // Sorting largest first lets each prefix of k candidates be tested as the set that gets
        // cut.
        candidates.Sort((left, right) => right.Length.CompareTo(left.Length));

        // If no prefix satisfies the test, cap stays at the floor and every candidate is cut down
        // to it.
        var cap = ContextFitFloorCharacters;
        long total = 0;
        for (var count = 1; count <= candidates.Count; count++)
        {
            total += candidates[count - 1].Length;
            var nextLength = count < candidates.Count ? candidates[count].Length : ContextFitFloorCharacters;
            // The level is the length the k largest candidates would share after removing `needed`
            // from their total. It is accepted once it is at least the next candidate's length, so
            // uncut candidates already fit. For example, with lengths 10,000, 6,000 and 2,000 all
            // above the floor and needed 5,000: k=1 gives 5,000, which is less than 6,000, and k=2
            // gives (16,000-5,000)/2 = 5,500, which is at least 2,000. The first two are then cut
            // to 5,500, saving 5,000.
            var level = (total - needed) / count;
            if (level >= nextLength)
            {
                // The cap is never set below the fit floor, even when `needed` exceeds everything
                // above it.
                cap = (int)Math.Max(ContextFitFloorCharacters, level);
                break;
            }
        }

        var saved = 0;
        foreach (var (messageIndex, partIndex, length) in candidates)
        {
            if (length <= cap)
            {
                continue;
            }

            if (messageIndex < 0)
            {
                // Actual savings use the shortened length, which includes the appended marker, so
                // they can differ from the planned amount.
                var shortened = ShortenForContextWindow(mirroredEvidence!, cap);
                saved += length - shortened.Length;
                mirroredEvidence = shortened;
            }
            else
            {
                // The message is re-read from the transcript on each pass, so several shortened
                // parts in one message all survive.
                var message = transcript[messageIndex];
                var parts = message.Parts.ToList();
                var result = (ToolResultPart)parts[partIndex];
                var shortened = ShortenForContextWindow(result.Content, cap);
                saved += length - shortened.Length;
                parts[partIndex] = result with { Content = shortened };
                transcript[messageIndex] = message with { Parts = parts };
            }
        }

        return saved;
    }

    private static string ShortenForContextWindow(string content, int maxCharacters)
    {
        static string Marker(int kept, int total) =>
            $"\n\n[partial result: kept {kept:N0} of {total:N0} characters so the request fits this model's context window. "
            + "Do not treat it as complete or extrapolate from it; if the omitted part matters, call the tool again with a narrower query or a smaller range.]";

        // The budget subtracts the marker, sized using the full length for both counts so the
        // worst-case digits are covered, plus 32 characters of slack, and keeps at least one
        // character. Content that already fits is returned unchanged.
        var keep = Math.Max(1, maxCharacters - Marker(content.Length, content.Length).Length - 32);
        if (content.Length <= keep)
        {
            return content;
        }

        var jsonCut = TryCutJsonAtElementBoundary(content, keep);
        // A JSON-boundary cut is used only if its added closing brackets keep it within keep+32.
        // Otherwise a plain prefix is taken.
        var kept = jsonCut is not null && jsonCut.Length <= keep + 32 ? jsonCut : content[..keep];
        return kept + Marker(kept.Length, content.Length);
    }

    /// <summary>
    /// Accepts both {"error":{"message":"..."}} and {"error":"..."}. Any other shape, a non-string
    /// or blank message, or unparsable JSON yields null, and long messages are capped at
    /// MaxJudgedAnswerLength plus an ellipsis.
    /// </summary>
    private static string? ExtractProviderErrorMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(body) is not JsonObject root)
            {
                return null;
            }

            var error = root["error"];
            var messageNode = (error is JsonObject errorObject ? errorObject["message"] : error) as JsonValue;
            if (messageNode is null || !messageNode.TryGetValue<string>(out var message))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return null;
            }

            return message.Length > MaxJudgedAnswerLength ? message[..MaxJudgedAnswerLength] + "…" : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strings pass through unquoted and null becomes the literal "null". Every other value is
    /// JSON-serialized with the shared options.
    /// </summary>
    private static string SerializeResult(object? value)
    {
        return value switch
        {
            null => "null",
            string text => text,
            _ => JsonSerializer.Serialize(value, SerializerOptions)
        };
    }

    private static ChatToolDefinition ToChatToolDefinition(ToolDescriptor descriptor)
    {
        // A tool without a declared schema is advertised with the minimal object schema.
        return new ChatToolDefinition(
            descriptor.ToolId,
            descriptor.Description,
            descriptor.InputSchema ?? new JsonObject { ["type"] = "object" });
    }

    /// <summary>
    /// Reads tool ids from {"matches":[{"toolId":"..."}]}, matching property names
    /// case-insensitively. Non-string or blank ids are skipped, ids are trimmed and de-duplicated
    /// ignoring case, and missing or invalid JSON yields an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ReadDiscoveredToolIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (!TryGetPropertyIgnoreCase(document.RootElement, "matches", out var matches)
                || matches.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var toolIds = new List<string>();
            foreach (var match in matches.EnumerateArray())
            {
                if (TryGetPropertyIgnoreCase(match, "toolId", out var toolId)
                    && toolId.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(toolId.GetString()))
                {
                    toolIds.Add(toolId.GetString()!.Trim());
                }
            }

            return toolIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The first property whose name matches ignoring case wins. A non-object element always
    /// returns false.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The limit is compared with the string's character count, and a limit of zero or less
    /// disables truncation. When truncating, 75% of the limit is kept and the notice is appended
    /// after it. For example, a limit of 1,000 keeps 750 characters plus the notice.
    /// </summary>
    public static string TruncateToolResult(string result, int maxBytes)
    {
        if (maxBytes <= 0 || result.Length <= maxBytes)
        {
            return result;
        }

        var keep = (int)(maxBytes * 0.75);
        if (keep < 1)
        {
            keep = 1;
        }

        var kept = TryCutJsonAtElementBoundary(result, keep) ?? result[..keep];
        var notice =
            $"\n\n[truncated: kept {kept.Length} of {result.Length} chars. "
            + "This is a PARTIAL result — do not extrapolate from it or describe the whole set from this sample. Either re-run with a narrower filter / smaller limit / paging, or compute the full answer in code (code.run_csharp), which is not subject to this cap.]";
        return kept + notice;
    }

    /// <summary>
    /// Returns a prefix of a JSON array or object, cut after a complete element and re-closed so it
    /// stays well-formed, or null if no usable cut exists. The first scan tracks nesting depth
    /// while skipping string contents and escapes, and remembers the last comma or closing bracket
    /// at depth one or more within the limit.
    /// </summary>
    private static string? TryCutJsonAtElementBoundary(string s, int limit)
    {
        // Only text starting with '[' or '{' is treated as JSON.
        if (s.Length == 0 || (s[0] != '[' && s[0] != '{'))
        {
            return null;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;
        var cut = -1;
        var scanLength = Math.Min(limit, s.Length);
        for (var index = 0; index < scanLength; index++)
        {
            var ch = s[index];
            if (escaped)
            {
                escaped = false;
            }
            else if (inString)
            {
                if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else
            {
                switch (ch)
                {
                    case '"':
                        inString = true;
                        break;
                    case '[':
                    case '{':
                        depth++;
                        break;
                    case ']':
                    case '}':
                        depth--;
                        if (depth >= 1)
                        {
                            cut = index + 1;
                        }
                        break;
                    case ',':
                        if (depth >= 1)
                        {
                            cut = index;
                        }
                        break;
                }
            }
        }

        // A cut within the first quarter of the limit is rejected, so callers fall back to a plain
        // prefix instead of keeping a tiny fragment.
        if (cut <= 0 || cut < limit / 4)
        {
            return null;
        }

        // A trailing comma is dropped so the re-closed text has no dangling separator. For
        // example, a limit of 20 on [{"a":1},{"b":2},{"c":3}] cuts after {"b":2}, leaving '['
        // open, and returns [{"a":1},{"b":2}].
        var kept = s[..cut].TrimEnd();
        if (kept.EndsWith(','))
        {
            kept = kept[..^1];
        }

        // The second scan replays the kept text with a stack to find which brackets are still
        // open.
        var open = new Stack<char>();
        inString = false;
        escaped = false;
        foreach (var ch in kept)
        {
            if (escaped)
            {
                escaped = false;
            }
            else if (inString)
            {
                if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '[' || ch == '{')
            {
                open.Push(ch);
            }
            else if ((ch == ']' || ch == '}') && open.Count > 0)
            {
                open.Pop();
            }
        }

        // Text that ends inside a string cannot be re-closed into valid JSON, so it is rejected.
        if (inString)
        {
            return null;
        }

        var closers = string.Empty;
        while (open.Count > 0)
        {
            // Popping yields the innermost open bracket first, so the closers nest correctly.
            closers += open.Pop() == '{' ? '}' : ']';
        }

        return kept + closers;
    }

    /// <summary>
    /// Log-safe single-line summary of a tool call's arguments: prefers the single most
    /// useful intent field (query/command/path/url) when present; otherwise builds a
    /// compact JSON of the top-level properties. Never truncates mid-token in a way
    /// that breaks log parsing.
    /// </summary>
    internal static string SummarizeArgsForLog(JsonObject? input)
    {
        if (input is null)
        {
            // Missing arguments are logged as an empty object.
            return "{}";
        }

        try
        {
            // Each name is listed in two casings because the property lookup on the JsonObject
            // matches names exactly.
            string[] preferredFields =
            [
                "query", "Query", "command", "Command", "path", "Path", "url", "Url",
                "userRequest", "UserRequest"
            ];
            foreach (var field in preferredFields)
            {
                if (input.TryGetPropertyValue(field, out var node) && node is not null)
                {
                    var raw = node.ToString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // Line breaks become spaces so the log entry stays on one line. Masking
                        // runs on the full value before the 120-character clip.
                        var masked = MaskSecretLookingText(raw.Replace('\r', ' ').Replace('\n', ' ').Trim());
                        return masked.Length <= 120 ? $"{field}=\"{masked}\"" : $"{field}=\"{masked[..120]}…\"";
                    }
                }
            }

            // With no preferred field, scalar values under secret-looking keys are masked first.
            // Then the serialized JSON is masked by pattern and clipped to 120 characters.
            var masked2 = MaskSecretLookingText(MaskSecretLookingValues(input).ToJsonString());
            return masked2.Length <= 120 ? masked2 : masked2[..120] + "…";
        }
        catch (ArgumentException duplicateKeyError) when (duplicateKeyError.Message.Contains("same key", StringComparison.OrdinalIgnoreCase))
        {
            return "<tool args contained duplicate JSON keys>";
        }
        catch (Exception)
        {
            return "<tool args unavailable>";
        }
    }

    internal static string MaskSecretLookingText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The replacement depends on which named group matched. A marker or bearer prefix is kept
        // before "[redacted]", a scheme match keeps its text followed by "[redacted]@", and any
        // other match is replaced entirely.
        return SecretLookingTextRegex.Replace(
            text,
            match => match.Groups["marker"].Success
                ? $"{match.Groups["marker"].Value}[redacted]"
                : match.Groups["bearer"].Success
                    ? $"{match.Groups["bearer"].Value}[redacted]"
                    : match.Groups["scheme"].Success
                        ? $"{match.Groups["scheme"].Value}[redacted]@"
                        : "[redacted]");
    }

    private static bool LooksLikeSecretKey(string key)
    {
        // "pw" and "pwd" must match the whole key, while the other fragments match anywhere in the
        // key, ignoring case.
        return string.Equals(key, "pw", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "pwd", StringComparison.OrdinalIgnoreCase)
            || SecretKeyFragments.Any(fragment => key.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only scalar values directly under secret-looking keys are masked, and nested objects or
    /// arrays are left as they are. The input is deep-cloned on the first match, so the caller's
    /// object is never changed and is returned unchanged when nothing matches.
    /// </summary>
    private static JsonObject MaskSecretLookingValues(JsonObject input)
    {
        JsonObject? masked = null;
        foreach (var property in input)
        {
            if (property.Value is JsonValue && LooksLikeSecretKey(property.Key))
            {
                masked ??= (JsonObject)input.DeepClone();
                masked[property.Key] = "[redacted]";
            }
        }

        return masked ?? input;
    }
}
