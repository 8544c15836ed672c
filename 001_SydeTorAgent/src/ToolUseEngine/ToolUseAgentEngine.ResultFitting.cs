/*
 * Shrinks tool output so an agent's requests fit the model's context window, and prepares tool
 * data for logs and replay checks. FitToolResultsToContextWindow calls ShortenLargestToolResults
 * first on earlier turns and then on the current turn plus the mirrored evidence. Each chosen body
 * is cut by ShortenForContextWindow, which, like TruncateToolResult, prefers
 * TryCutJsonAtElementBoundary so a JSON result stays parseable. TryBuildCompactListingSummary
 * swaps a large JSON listing for a short index of item names. SummarizeArgsForLog masks secrets
 * twice, first by key through MaskSecretLookingValues and then by text pattern through
 * MaskSecretLookingText. The methods hold no state of their own; the transcript list passed in is
 * rewritten in place.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Skills;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    internal static string? TryBuildCompactListingSummary(string content)
    {
        // Only a JSON object of at most 250,000 characters is considered; blank text, a top-level
        // array or a scalar yields null, so the caller keeps the original text.
        if (string.IsNullOrWhiteSpace(content) || content.Length > 250_000 || !content.TrimStart().StartsWith("{"))
        {
            return null;
        }

        JsonObject? root;
        // Malformed JSON gives null rather than an exception.
        try
        {
            root = JsonNode.Parse(content) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        if (root is null)
        {
            return null;
        }

        foreach (var kv in root)
        {
            // Any exclusion key holding a string longer than 1,000 characters marks the payload as
            // a document body, so no summary is built even when listing arrays are present too.
            if (ListingContentExclusionKeys.Any(k => k.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)) &&
                kv.Value is JsonValue prose && prose.TryGetValue(out string? text) && text.Length > 1000)
            {
                return null; // prose content, not a listing
            }
        }

        var arrays = new List<(string Key, JsonArray Items)>();
        foreach (var kv in root)
        {
            // Only arrays under the listing keys count, matched ignoring case; each one gets its
            // own line, in the order of the payload.
            if (kv.Value is JsonArray array && ListingArrayKeys.Any(k => k.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
            {
                arrays.Add((kv.Key, array));
            }
        }

        if (arrays.Count == 0)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();
        sb.Append($"[earlier listing compacted: {content.Length:N0} chars -> compact index; " +
                  "full documents already read remain above, or re-query with narrower filters if needed]\n");

        var meta = new List<string>();
        // Metadata follows the order of ListingMetadataKeys, not of the payload. For each key the
        // first case-insensitive match is used, and a blank value drops that key without trying
        // another casing. Non-string scalars are written as their JSON text, so a count of 42
        // shows as count=42.
        foreach (var key in ListingMetadataKeys)
        {
            foreach (var kv in root)
            {
                if (!kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                    kv.Value is not JsonValue scalar)
                {
                    continue;
                }

                string? text = scalar.TryGetValue(out string? parsed)
                    ? parsed
                    : scalar.ToJsonString(null);
                if (string.IsNullOrWhiteSpace(text))
                {
                    break;
                }

                if (text.Length > 80)
                {
                    text = text[..80] + "…";
                }

                meta.Add(kv.Key + "=" + text);
                break;
            }
        }

        if (meta.Count > 0)
        {
            sb.Append("meta: ").Append(string.Join(", ", meta)).Append('\n');
        }

        foreach (var (key, items) in arrays)
        {
            // Each array contributes at most 25 labels. Items that yield no name are skipped
            // without counting toward that cap, so the loop can walk past the 25th item.
            var names = new List<string>(Math.Min(items.Count, 25));
            foreach (var item in items)
            {
                if (names.Count >= 25)
                {
                    break;
                }

                string? name = null;
                string? secondary = null;
                if (item is JsonObject obj)
                {
                    // The label comes from the first key in ListingItemIdentifierKeys order that
                    // holds a non-blank string; a numeric id is passed over. The title is chosen
                    // the same way from ListingItemTitleKeys and is shown in parentheses only when
                    // it differs from the name ignoring case, so {"id":"a1","title":"Report"}
                    // gives a1 (Report).
                    foreach (var idKey in ListingItemIdentifierKeys)
                    {
                        foreach (var kv in obj)
                        {
                            if (kv.Key.Equals(idKey, StringComparison.OrdinalIgnoreCase) &&
                                kv.Value is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s))
                            {
                                name = s.Trim();
                                break;
                            }
                        }

                        if (name is not null)
                        {
                            break;
                        }
                    }

                    foreach (var titleKey in ListingItemTitleKeys)
                    {
                        foreach (var kv in obj)
                        {
                            if (kv.Key.Equals(titleKey, StringComparison.OrdinalIgnoreCase) &&
                                kv.Value is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s))
                            {
                                secondary = s.Trim();
                                break;
                            }
                        }

                        if (secondary is not null)
                        {
                            break;
                        }
                    }
                }
                else if (item is JsonValue scalar && scalar.TryGetValue(out string? scalarText) && !string.IsNullOrWhiteSpace(scalarText))
                {
                    // Plain string items, as in ["a.txt","b.txt"], are their own name; other
                    // scalars and nested arrays give no label.
                    name = scalarText.Trim();
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (name.Length > 80)
                    {
                        name = name[..80] + "…";
                    }

                    if (!string.IsNullOrWhiteSpace(secondary) &&
                        !string.Equals(secondary, name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (secondary.Length > 80)
                        {
                            secondary = secondary[..80] + "…";
                        }

                        names.Add(name + " (" + secondary + ")");
                    }
                    else
                    {
                        names.Add(name);
                    }
                }
            }

            // The count is the array's full length. An array of 40 items with 25 labels reads
            // "files (40): … …(+15 more)", and items that gave no label are folded into that
            // remainder.
            sb.Append(key).Append(" (").Append(items.Count).Append("): ");
            sb.Append(names.Count > 0 ? string.Join(", ", names) : "(empty)");
            if (items.Count > names.Count)
            {
                sb.Append($" …(+{items.Count - names.Count} more)");
            }

            sb.Append('\n');
        }

        // The whole index is capped at 1,500 characters and ends in an ellipsis when cut.
        const int IndexMax = 1_500;
        string result = sb.ToString().TrimEnd();
        if (result.Length > IndexMax)
        {
            result = result[..(IndexMax - 1)] + "…";
        }

        // A summary that would not be shorter than the input is dropped, so the caller swaps text
        // only when it saves space.
        return result.Length >= content.Length ? null : result;
    }

    /// <summary>
    /// The characters of hydrated tool results and of the mirrored evidence that lie above <see cref="ContextFitFloorCharacters"/>.
    /// This is the most that shortening can reclaim, since the floor is always kept.
    /// </summary>
    internal static int ToolResultCharactersAboveFitFloor(IEnumerable<ChatMessage> transcript, string? mirroredEvidence = null)
    {
        // Each result adds only what lies beyond the floor. A result of floor + 3,000 characters
        // counts 3,000, and one under the floor counts 0; the mirrored evidence is counted the
        // same way.
        var hydrated = transcript.SelectMany(message => message.Parts)
            .OfType<ToolResultPart>()
            .Sum(part => Math.Max(0, part.Content.Length - ContextFitFloorCharacters));
        return hydrated + Math.Max(0, (mirroredEvidence?.Length ?? 0) - ContextFitFloorCharacters);
    }

    /// <summary>
    /// Shortens hydrated tool results and the mirrored evidence so a request that would overflow the context window fits, and
    /// returns the mirrored evidence with that shortening applied. Earlier turns are shortened before the current one.
    /// </summary>
    internal static (int CutCharacters, string MirroredEvidence) FitToolResultsToContextWindow(IList<ChatMessage> transcript, int currentTurnStart, int excessCharacters, string? mirroredEvidence = null)
    {
        // With nothing to reclaim, the transcript is left untouched and the evidence is returned
        // as given.
        if (excessCharacters <= 0)
        {
            return (0, mirroredEvidence);
        }

        // Clamping lets a turn start beyond the transcript mean that all messages are earlier
        // ones, and a negative start mean that all belong to the current turn, without indexing
        // errors.
        currentTurnStart = Math.Clamp(currentTurnStart, 0, transcript.Count);
        // Earlier turns are cut first and leave the mirrored evidence alone. Only the shortfall is
        // taken from the current turn, where the mirror competes with that turn's results by size.
        int cut = ShortenLargestToolResults(transcript, 0, currentTurnStart, excessCharacters, ref mirroredEvidence, includeMirror: false);
        if (cut < excessCharacters)
        {
            cut += ShortenLargestToolResults(transcript, currentTurnStart, transcript.Count, excessCharacters - cut, ref mirroredEvidence, includeMirror: true);
        }

        return (cut, mirroredEvidence);
    }

    private static int ShortenLargestToolResults(IList<ChatMessage> transcript, int from, int to, int needed, ref string? mirroredEvidence, bool includeMirror)
    {
        // Candidates are results above the floor, recorded by message and part index so they can
        // be rewritten after sorting. Results at or below the floor are never touched.
        var candidates = new List<(int Message, int Part, int Length)>();
        for (int messageIndex = from; messageIndex < to; messageIndex++)
        {
            IReadOnlyList<ChatContentPart> parts = transcript[messageIndex].Parts;
            for (int partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                if (parts[partIndex] is ToolResultPart result && result.Content.Length > ContextFitFloorCharacters)
                {
                    candidates.Add((messageIndex, partIndex, result.Content.Length));
                }
            }
        }

        if (includeMirror && mirroredEvidence is { Length: > ContextFitFloorCharacters } mirror)
        {
            // The mirror is tagged with index -1 so the rewrite loop can tell it apart from a
            // transcript part.
            candidates.Add((-1, -1, mirror.Length));
        }

        if (candidates.Count == 0)
        {
            return 0;
        }

        // Largest results first, so the cut falls on the fewest and biggest bodies.
        candidates.Sort((left, right) => right.Length.CompareTo(left.Length));
        const int LargeFloor = ContextFitFloorCharacters;

        // Shortening the first `takeCount` candidates to `floor` reclaims sum(lengths) - takeCount * floor. Find the largest floor
        // that still reclaims `needed` while staying at or above the next candidate's length, leaving the rest intact.
        int floor = LargeFloor;
        // Worked case: lengths 10,000, 8,000 and 3,000, all above the floor, with 6,000 needed. At
        // one taken, (10,000 − 6,000) / 1 = 4,000 is below the next length of 8,000. At two taken,
        // (18,000 − 6,000) / 2 = 6,000 reaches the next length of 3,000, so the floor becomes
        // 6,000. Both large bodies are cut to it and the 3,000 one is kept.
        long total = 0;
        for (int takeCount = 1; takeCount <= candidates.Count; takeCount++)
        {
            total += candidates[takeCount - 1].Length;
            // After the last candidate the floor itself serves as the next length. If no level
            // qualifies, the floor stays at ContextFitFloorCharacters and every candidate is cut
            // down to it, reclaiming all that can be reclaimed even when that falls short of
            // needed.
            int nextLength = takeCount < candidates.Count ? candidates[takeCount].Length : LargeFloor;
            long candidateFloor = (total - needed) / takeCount;
            if (candidateFloor >= nextLength)
            {
                floor = (int)Math.Max(ContextFitFloorCharacters, candidateFloor);
                break;
            }
        }

        // The cut counts each body's net loss after its notice is added. ShortenForContextWindow
        // keeps somewhat less than the floor to make room for that notice, so the total can exceed
        // needed.
        int cut = 0;
        foreach (var (messageIndex, partIndex, length) in candidates)
        {
            if (length <= floor)
            {
                continue;
            }

            if (messageIndex < 0)
            {
                string shortened = ShortenForContextWindow(mirroredEvidence!, floor);
                cut += length - shortened.Length;
                mirroredEvidence = shortened;
                continue;
            }

            // The message is read back from the transcript every time. A second shortened part in
            // the same message therefore builds on the first rewrite instead of undoing it.
            // Records are replaced by `with` copies, and the caller's list is updated in place.
            ChatMessage message = transcript[messageIndex];
            List<ChatContentPart> parts = message.Parts.ToList();
            var result = (ToolResultPart)parts[partIndex];
            string shortenedResult = ShortenForContextWindow(result.Content, floor);
            cut += length - shortenedResult.Length;
            parts[partIndex] = result with { Content = shortenedResult };
            transcript[messageIndex] = message with { Parts = parts };
        }

        return cut;
    }

    private static string ShortenForContextWindow(string content, int maxCharacters)
    {
        // The notice names the omission and the recovery, so the model does not read a partial reply as a complete one.
        static string Marker(int kept, int total) =>
            $"\n\n[partial result: kept {kept:N0} of {total:N0} characters so the request fits this model's context window. " +
            "Do not treat it as complete or extrapolate from it; if the omitted part matters, call the tool again with a narrower query or a smaller range.]";

        // The notice is measured with the total in both slots. That is its longest possible form,
        // since kept never exceeds total, and 32 more characters are held back. Content already
        // within the budget comes back unchanged.
        int budget = Math.Max(1, maxCharacters - Marker(content.Length, content.Length).Length - 32);
        if (content.Length <= budget)
        {
            return content;
        }

        string? byElement = TryCutJsonAtElementBoundary(content, budget);
        // The JSON cut is accepted when it runs up to 32 characters over budget, which leaves room
        // for the closing brackets it appends. Otherwise a plain character cut at the budget is
        // used.
        string kept = byElement is not null && byElement.Length <= budget + 32 ? byElement : content[..budget];
        return kept + Marker(kept.Length, content.Length);
    }

    private static string ExtractProviderErrorMessage(string body)
    {
        // Yields null when the body is blank, is not a JSON object, fails to parse or has no
        // non-blank string message. {"error":{"message":"quota exceeded"}} gives quota exceeded,
        // and {"error":"bad key"} gives bad key. {"error":{"code":5}} falls back to the object
        // itself and gives null.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null!;
        }

        try
        {
            // The human-readable cause sits at `error.message`, or `error` itself when it is a bare string.
            JsonObject? root = JsonNode.Parse(body) as JsonObject;
            if (root is null)
            {
                return null!;
            }

            JsonNode? error = root["error"];
            JsonNode? messageNode = (error as JsonObject)?["message"] ?? error;
            if (messageNode is not JsonValue { } node || !node.TryGetValue(out string? extracted))
            {
                return null!;
            }

            if (string.IsNullOrWhiteSpace(extracted))
            {
                return null!;
            }

            // A long message is capped at MaxJudgedAnswerLength characters plus an ellipsis.
            return extracted.Length <= MaxJudgedAnswerLength ? extracted : extracted[..MaxJudgedAnswerLength] + "…";
        }
        catch (JsonException)
        {
            return null!;
        }
    }

    private static ChatToolDefinition ToChatToolDefinition(ToolDescriptor descriptor)
    {
        string name = descriptor.ToolId;
        string description = descriptor.Description;
        // A descriptor without an input schema is sent with a bare {"type":"object"} schema, so
        // every tool definition carries one.
        JsonObject schema = descriptor.InputSchema ??
            new JsonObject
            {
                ["type"] = "object",
            };

        return new ChatToolDefinition(name, description, schema);
    }

    /// <summary>
    /// Tool ids listed in a tool search result (<c>matches[].toolId</c>), distinct and case-insensitive.
    /// Malformed payloads yield an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ReadDiscoveredToolIds(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // The "matches" property is found ignoring case; a missing or non-array one gives an
            // empty list rather than an error.
            if (!TryGetPropertyIgnoreCase(doc.RootElement, "matches", out JsonElement matches) ||
                matches.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            List<string> ids = [];
            foreach (JsonElement element in matches.EnumerateArray())
            {
                if (TryGetPropertyIgnoreCase(element, "toolId", out JsonElement toolId) &&
                    toolId.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(toolId.GetString()))
                {
                    // Ids are trimmed before de-duplication, so " Search.Web" and "search.web"
                    // collapse into the first occurrence, which keeps its casing and position.
                    ids.Add(toolId.GetString()!.Trim());
                }
            }

            return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        // Returns the first property in document order whose name matches ignoring case. An
        // element that is not an object reports false with a default value.
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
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

    public static string SerializeResult(object? value)
    {
        // Strings pass through as they are, not serialized, which would quote and escape them.
        // Null becomes the literal text "null", and any other value goes through
        // SerializerOptions.
        return value switch
        {
            null => "null",
            string text => text,
            _ => JsonSerializer.Serialize(value, SerializerOptions),
        };
    }

    public static string TruncateToolResult(string result, int maxBytes)
    {
        // maxBytes is compared with the string's character count; zero or a negative value turns
        // truncation off.
        if (maxBytes <= 0 || result.Length <= maxBytes)
        {
            return result;
        }

        // Cut at a JSON element boundary when the result is structured JSON, so the model is left with a parseable prefix rather
        // than a fragment. The element cut is only taken when it keeps at least a quarter of the budget; otherwise the plain
        // character cut is used.
        int maxContentChars = (int)(maxBytes * 0.75);
        // Content gets 75% of the budget, so maxBytes 4,000 keeps at most 3,000 characters, and
        // the other quarter is left out of the content. A budget of 1 would round down to 0, hence
        // the clamp to 1.
        if (maxContentChars < 1)
        {
            maxContentChars = 1;
        }

        string? byElement = TryCutJsonAtElementBoundary(result, maxContentChars);
        // When no element boundary qualifies, the plain character cut at maxContentChars is kept.
        string kept = byElement ?? result[..maxContentChars];

        // State what the kept text is, that it is partial rather than the whole answer, and how to recover the rest.
        string notice = "\n\n[truncated: kept " + kept.Length + " of " + result.Length + " chars. " +
            "This is a PARTIAL result — do not extrapolate from it or describe the whole set from this sample. Either re-run with a narrower filter / smaller limit / paging, or compute the full answer in code (code.run_csharp), which is not subject to this cap.]";
        return kept + notice;
    }

    /// <summary>
    /// Cuts <paramref name="s"/> at an element boundary inside <paramref name="limit"/> and closes every structure left open,
    /// so the kept text is valid JSON. Null unless the text is a JSON array/object, a boundary within <paramref name="limit"/>
    /// keeps at least a quarter of the budget, and the kept prefix does not end inside a string.
    /// </summary>
    private static string? TryCutJsonAtElementBoundary(string s, int limit)
    {
        // Only text that starts directly with [ or { qualifies; leading whitespace or a scalar
        // gives null.
        if (s.Length == 0)
        {
            return null;
        }

        char first = s[0];
        bool isJson = first is '[' or '{';
        if (!isJson)
        {
            return null;
        }

        // The first pass scans only the first limit characters. It tracks nesting depth and string
        // state, so brackets and commas inside string literals are ignored.
        int depth = 0;
        bool inString = false;
        bool escaped = false;
        int boundary = -1;
        int scanLimit = Math.Min(limit, s.Length);
        for (int i = 0; i < scanLimit; i++)
        {
            char ch = s[i];

            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (inString)
            {
                if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }

                continue;
            }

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
                    // A closing bracket records the position just after it while still inside the
                    // outer structure. A comma records its own position, so the comma itself is
                    // dropped. A closing that brings depth to 0 is never a boundary.
                    if (depth >= 1)
                    {
                        boundary = i + 1;
                    }

                    break;
                case ',':
                    if (depth >= 1)
                    {
                        boundary = i;
                    }

                    break;
            }
        }

        // Trace: [{"a":1},{"b":2},{"c":3}] with limit 20 stops inside "c". The last boundary is
        // 16, after {"b":2}, which clears 20 / 4 = 5. The prefix [{"a":1},{"b":2} is kept.
        if (boundary <= 0 || boundary < limit / 4)
        {
            return null;
        }

        // Trailing whitespace and a dangling comma are removed before the closers are worked out.
        string prefix = s[..boundary].TrimEnd();
        if (prefix.EndsWith(','))
        {
            prefix = prefix[..^1];
        }

        // The second pass rebuilds the stack of structures still open in the kept prefix.
        var open = new Stack<char>();
        bool inString2 = false;
        bool escaped2 = false;
        foreach (char ch in prefix)
        {
            if (escaped2)
            {
                escaped2 = false;
                continue;
            }

            if (inString2)
            {
                if (ch == '\\')
                {
                    escaped2 = true;
                }
                else if (ch == '"')
                {
                    inString2 = false;
                }

                continue;
            }

            if (ch == '"')
            {
                inString2 = true;
            }
            else if (ch is '[' or '{')
            {
                open.Push(ch);
            }
            else if (ch is ']' or '}')
            {
                if (open.Count > 0)
                {
                    open.Pop();
                }
            }
        }

        if (inString2)
        {
            return null;
        }

        // Popping closes the innermost structure first: {"a":[1,2,3]} with limit 8 cuts at the
        // first comma to {"a":[1 and becomes {"a":[1]}.
        string closers = string.Empty;
        while (open.Count > 0)
        {
            closers += open.Pop() == '{' ? '}' : ']';
        }

        return prefix + closers;
    }

    /// <summary>
    /// Short single-line preview of tool args for logs (long fields truncated, line breaks flattened, secret-looking values masked).
    /// </summary>
    internal static string SummarizeArgsForLog(JsonObject? input)
    {
        // A null argument object logs as {}.
        if (input is null)
        {
            return "{}";
        }

        try
        {
            // Well-known argument names are checked in the listed order, in both spellings. The
            // first one with non-blank text becomes the whole preview with other arguments left
            // out, so {"path":"a\nb"} logs as path="a b".
            string[] keys = ["query", "Query", "command", "Command", "path", "Path", "url", "Url", "userRequest", "UserRequest"];
            foreach (string key in keys)
            {
                if (input.TryGetPropertyValue(key, out JsonNode? node) && node is not null)
                {
                    string text = node.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        string flat = MaskSecretLookingText(text.Replace('\r', ' ').Replace('\n', ' ').Trim());
                        // The preview is capped at UserWaitingSubscriptionCliCallTimeoutSeconds
                        // characters, with the ellipsis placed inside the quotes.
                        return flat.Length <= UserWaitingSubscriptionCliCallTimeoutSeconds ? key + "=\"" + flat + "\"" : key + "=\"" + flat[..UserWaitingSubscriptionCliCallTimeoutSeconds] + "…\"";
                    }
                }
            }

            // Fallback: values under secret-looking keys are replaced first, then the serialized
            // JSON is pattern-masked, so a secret is caught by its key or by its shape.
            string compact = MaskSecretLookingText(MaskSecretLookingValues(input).ToJsonString());
            return compact.Length <= UserWaitingSubscriptionCliCallTimeoutSeconds ? compact : compact[..UserWaitingSubscriptionCliCallTimeoutSeconds] + "…";
        }
        catch (ArgumentException ex) when (ex.Message.Contains("same key", StringComparison.OrdinalIgnoreCase))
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

        // Named groups in SecretLookingTextRegex keep their prefix visible. A marker or bearer
        // prefix stays in front of [redacted], and a scheme match becomes scheme[redacted]@, so
        // only the credential part of a URL is hidden. Any other match is replaced whole.
        return SecretLookingTextRegex.Replace(
            text,
            static match => match.Groups["marker"].Success
                ? match.Groups["marker"].Value + "[redacted]"
                : match.Groups["bearer"].Success
                    ? match.Groups["bearer"].Value + "[redacted]"
                    : match.Groups["scheme"].Success
                        ? match.Groups["scheme"].Value + "[redacted]@"
                        : "[redacted]");
    }

    private static bool LooksLikeSecretKey(string key)
    {
        // "pw" and "pwd" must match the whole key. Entries of SecretKeyFragments match anywhere in
        // the key, ignoring case.
        return string.Equals(key, "pw", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "pwd", StringComparison.OrdinalIgnoreCase) ||
            SecretKeyFragments.Any(fragment => key.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static JsonObject MaskSecretLookingValues(JsonObject input)
    {
        // Copy-on-write: the input is deep-cloned on the first secret-looking key, so the caller's
        // object is never changed, and it is returned as is when no key matches. Only top-level
        // scalar values are masked; objects or arrays under such keys are left as they are.
        JsonObject? masked = null;
        foreach (KeyValuePair<string, JsonNode?> property in input)
        {
            if (property.Value is JsonValue && LooksLikeSecretKey(property.Key))
            {
                masked ??= (JsonObject)input.DeepClone();
                masked[property.Key] = "[redacted]";
            }
        }

        return masked ?? input;
    }

    private static HashSet<string> BuildPureReadOnlyToolIdSet(AgentSession session)
    {
        // Both active and discoverable tools are scanned. A tool counts only when it is declared
        // ReadOnly or ExecutionMetadata and has no ResolveSideEffect. Ids compare ignoring case.
        var toolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ToolDescriptor descriptor in session.Tools.Concat(session.DiscoverableTools))
        {
            ToolSideEffect sideEffect = descriptor.SideEffect;
            if ((sideEffect == ToolSideEffect.ReadOnly || sideEffect == ToolSideEffect.ExecutionMetadata) &&
                descriptor.ResolveSideEffect is null)
            {
                toolIds.Add(descriptor.ToolId);
            }
        }

        return toolIds;
    }

    internal static string NormalizeVolatileEvidenceWrappers(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Fence nonces, citation aliases and collection timestamps are replaced with fixed
        // placeholders, so two evidence texts that differ only in those values become equal.
        string normalized = UntrustedFenceNonceRegex.Replace(value, "$1 <nonce>");
        normalized = CitationAliasJsonRegex.Replace(normalized, "\"alias\":\"S#\"");
        normalized = CitationAliasTagRegex.Replace(normalized, "[S#]");
        return VolatileCollectionTimestampJsonRegex.Replace(
            normalized,
            static match => $"{match.Groups[1].Value}\"<ts>\"");
    }

    internal static int SelectCompactionPreserveIndex(
        IReadOnlyList<ChatMessage> summaryInput,
        int currentTurnProviderStart,
        int targetRetainedCharacters)
    {
        // An empty input preserves from index 0.
        if (summaryInput.Count == 0)
        {
            return 0;
        }

        // The preserve boundary is moved to a safe point, so a tool call and its results stay on the same side of it.
        int minimumPreservedRequestTurns = 4;
        // The starting index is the later of the current turn's start, capped at the last message,
        // and Count − 4, so at most the last four messages are kept at first. With 10 messages and
        // a turn starting at 3 the index is 6; with the turn at 8 it stays 8.
        int preserveIndex = Math.Max(
            Math.Min(currentTurnProviderStart, summaryInput.Count - 1),
            summaryInput.Count - minimumPreservedRequestTurns);
        preserveIndex = WorkingContextCodec.SafeBoundary(summaryInput, preserveIndex);
        // A non-positive target, or a boundary already at 0, means the preserved span is not
        // widened.
        if (targetRetainedCharacters <= 0 || preserveIndex <= 0)
        {
            return preserveIndex;
        }

        // Widening walks back one safe boundary at a time, never to a point before the current
        // turn's start.
        int floor = Math.Max(0, currentTurnProviderStart);
        while (preserveIndex > floor)
        {
            int previous = WorkingContextCodec.SafeBoundary(summaryInput, preserveIndex - 1);
            // The walk stops when the boundary fails to move back, reaches 0 or passes the floor.
            if (previous <= 0 || previous >= preserveIndex || previous < floor)
            {
                break;
            }

            // Widening also stops when only system messages would remain before the new boundary.
            // It stops too when the messages from that boundary on would exceed the target, as
            // counted by CountTranscriptCharacters. Otherwise the earlier boundary is adopted.
            bool retainedReplayWidensLoss = false;
            for (int i = 0; i < previous; i++)
            {
                if (summaryInput[i].Role != ChatRole.System)
                {
                    retainedReplayWidensLoss = true;
                    break;
                }
            }

            if (!retainedReplayWidensLoss ||
                CountTranscriptCharacters(summaryInput.Skip(previous)) > targetRetainedCharacters)
            {
                break;
            }

            preserveIndex = previous;
        }

        return preserveIndex;
    }

    internal static bool IsSameTurnHistoryReplay(
        string canonicalToolId,
        JsonObject? input,
        IReadOnlySet<string> executedCallIdsThisTurn)
    {
        if (input is not null)
        {
            string? section = null;
            foreach (KeyValuePair<string, JsonNode?> property in input)
            {
                // A callId naming a call already run this turn marks the request as a replay
                // whatever the tool. Key names match ignoring case and the id is trimmed, so
                // {"callId":" c-7 "} matches an executed c-7.
                if (string.Equals(property.Key, "callId", StringComparison.OrdinalIgnoreCase) &&
                    property.Value is JsonValue { } callIdValue &&
                    callIdValue.TryGetValue<string>(out string? callId) &&
                    !string.IsNullOrWhiteSpace(callId) &&
                    executedCallIdsThisTurn.Contains(callId.Trim()))
                {
                    return true;
                }

                if (string.Equals(property.Key, "section", StringComparison.OrdinalIgnoreCase) &&
                    property.Value is JsonValue { } sectionValue &&
                    sectionValue.TryGetValue<string>(out string? declaredSection))
                {
                    // When "section" appears more than once, the last value wins. For
                    // work.read-history a section of " Receipts" also counts, after trimming and
                    // ignoring case, while "notes" does not.
                    section = declaredSection;
                }
            }

            // Replaying the receipts section of the work history after calls in the same turn only repeats
            // what that turn already returned.
            if (string.Equals(canonicalToolId, "work.read-history", StringComparison.OrdinalIgnoreCase) &&
                executedCallIdsThisTurn.Count > 0 &&
                (string.IsNullOrWhiteSpace(section) || string.Equals(section.Trim(), "receipts", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        else if (string.Equals(canonicalToolId, "work.read-history", StringComparison.OrdinalIgnoreCase) &&
                 executedCallIdsThisTurn.Count > 0)
        {
            // No arguments: treat as a receipts replay.
            return true;
        }

        // Everything else is not a replay, including any history read made before a call has run
        // this turn.
        return false;
    }
}
