/*
 * Turns tool or command results into one JSON node and removes credential-shaped text before
 * output is kept or shown. NormalizeRawNode inspects a raw tool result and defers to Normalize.
 * Normalize prefers explicit structured content, then text that parses as a JSON object or array,
 * and otherwise wraps the text in an object. All scrubbing goes through CredentialPatterns.Scrub
 * with the same marker. ScrubOutputTail and ScrubTailSnippet cut long output to a byte-bounded
 * tail via TakeUtf8Tail, and ScrubJsonNode rebuilds a tree with secrets replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Normalizes raw tool and command execution outputs into deterministic StructuredContent JSON objects,
/// and provides bounded scrubbing before persistence and exposure.
/// </summary>
public static class CrystalResultNormalizer
{
    /// <summary>
    /// Default byte limit for ScrubOutputTail, and the tail size ScrubTailSnippet always takes
    /// before it cuts by characters.
    /// </summary>
    public const int DefaultScrubbedTailBytes = 16384;
    public const int DefaultTailSnippetMaxChars = 320;
    public const string RedactedMarker = "[REDACTED]";

    /// <summary>
    /// Creates a standard <c>StructuredContent</c> JsonObject from inputs.
    /// </summary>
    public static JsonNode Normalize(
        JsonNode structuredContent = null,
        JsonArray mcpContent = null,
        string rawText = null,
        int? exitCode = null)
    {
        if (structuredContent != null)
        {
            // A JsonNode can belong to only one parent, so the clone keeps the caller's node out
            // of the returned tree.
            return structuredContent.DeepClone();
        }

        string textToParse = null;
        if (mcpContent != null)
        {
            // Only a content array of exactly one text item is tried as JSON; with several items
            // the text is joined below and kept as plain text. When mcpContent is given, rawText
            // is not parsed.
            if (mcpContent.Count == 1 &&
                mcpContent[0] is JsonObject item &&
                CrystalCodec.TryGetString(item["type"], out string itemType) &&
                string.Equals(itemType, "text", StringComparison.Ordinal) &&
                CrystalCodec.TryGetString(item["text"], out string itemText))
            {
                textToParse = itemText;
            }
        }
        else if (rawText != null)
        {
            textToParse = rawText;
        }

        if (textToParse != null && TryParseStrictJsonObjectOrArray(textToParse, out JsonNode parsed))
        {
            return parsed;
        }

        // rawText wins over the joined content text when both are passed, and with neither the
        // text is empty. For example, rawText "done" with exitCode 0 gives
        // {"text":"done","exitCode":0}.
        string combinedText = rawText ?? ExtractCombinedMcpText(mcpContent) ?? string.Empty;
        JsonObject result = new JsonObject
        {
            ["text"] = combinedText
        };

        if (exitCode.HasValue)
        {
            result["exitCode"] = exitCode.Value;
        }
        if (mcpContent != null)
        {
            result["content"] = mcpContent.DeepClone();
        }

        return result;
    }

    /// <summary>
    /// Normalizes a raw JSON node result from a tool invocation into a structured result.
    /// </summary>
    public static JsonNode NormalizeRawNode(JsonNode rawResult, int? exitCode = null)
    {
        // An object is checked in this order: a non-null structuredContent property wins, then a
        // content property that is an array, and otherwise the whole object is cloned as already
        // structured.
        if (rawResult is JsonObject obj)
        {
            if (obj.TryGetPropertyValue("structuredContent", out JsonNode structured) && structured != null)
            {
                return structured.DeepClone();
            }

            if (obj.TryGetPropertyValue("content", out JsonNode content) && content is JsonArray mcp)
            {
                return Normalize(null, mcp, null, exitCode);
            }

            return obj.DeepClone();
        }

        if (rawResult is JsonArray array)
        {
            return array.DeepClone();
        }

        // A string value is treated as raw text, so a string holding a JSON object is parsed into
        // that object. Other values are serialized first: 42 becomes {"text":"42"}, and a null
        // result becomes {"text":""}.
        if (rawResult is JsonValue val && CrystalCodec.TryGetString(val, out string strVal))
        {
            return Normalize(null, null, strVal, exitCode);
        }

        return Normalize(null, null, rawResult?.ToJsonString() ?? string.Empty, exitCode);
    }

    /// <summary>
    /// Applies <c>CredentialPatterns.Scrub</c> to message-like text and replaces matched patterns with <c>[REDACTED]</c>.
    /// </summary>
    public static string ScrubMessage(string text)
    {
        // Null and empty strings are returned as given, so null stays null.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return CredentialPatterns.Scrub(text, RedactedMarker);
    }

    /// <summary>
    /// Composes bounded full-output scrub semantics: scrub at least N + 8192 bytes, truncate to at most N bytes, and return valid UTF-8.
    /// </summary>
    public static string ScrubOutputTail(string rawOutput, int maxBytes = DefaultScrubbedTailBytes)
    {
        if (string.IsNullOrEmpty(rawOutput))
        {
            return string.Empty;
        }

        // The scrub window is the larger of 65536 bytes and maxBytes plus 8192, so patterns are
        // matched with context reaching past the final cut; with the default 16384 the window is
        // 65536 bytes. The text is cut again after scrubbing because replacing matches with the
        // marker changes its length.
        int scrubWindowBytes = Math.Max(65_536, maxBytes + 8192);
        string window = TakeUtf8Tail(rawOutput, scrubWindowBytes);
        string scrubbed = CredentialPatterns.Scrub(window, RedactedMarker);
        return TakeUtf8Tail(scrubbed, maxBytes);
    }

    /// <summary>
    /// Derives an additional smaller diagnostics snippet from the scrubbed tail.
    /// </summary>
    public static string ScrubTailSnippet(string rawOutput, int maxChars = DefaultTailSnippetMaxChars)
    {
        // Unlike ScrubOutputTail, this returns null for empty input.
        if (string.IsNullOrEmpty(rawOutput))
        {
            return null;
        }

        string fullTail = ScrubOutputTail(rawOutput, DefaultScrubbedTailBytes);
        // The snippet is the last maxChars UTF-16 characters of the scrubbed 16384-byte tail, so
        // scrubbing always happens before shortening.
        return fullTail.Length <= maxChars ? fullTail : fullTail[^maxChars..];
    }

    /// <summary>
    /// Scrubs credential-shaped patterns and secret-keyed JSON properties from a structured output node.
    /// URL-shaped credential property values are pattern-scrubbed instead of fully redacted.
    /// </summary>
    public static JsonNode ScrubJsonNode(JsonNode node)
    {
        switch (node)
        {
            case null:
                return null;
            case JsonObject obj:
            {
                JsonObject scrubbedObj = new JsonObject();
                foreach (KeyValuePair<string, JsonNode> kvp in obj)
                {
                    // Key-based redaction applies only to string values directly under a
                    // credential-named property. Non-empty values without "://" are replaced
                    // whole, while URL-like values and empty strings are pattern-scrubbed like any
                    // other string.
                    if (kvp.Value is JsonValue valNode && CrystalCodec.TryGetString(valNode, out string valStr))
                    {
                        if (CredentialPatterns.IsCredentialProperty(kvp.Key) &&
                            valStr.Length > 0 &&
                            !valStr.Contains("://", StringComparison.Ordinal))
                        {
                            scrubbedObj[kvp.Key] = RedactedMarker; // Redacts plain credentials by property key
                        }
                        else
                        {
                            scrubbedObj[kvp.Key] = CredentialPatterns.Scrub(valStr, RedactedMarker);
                        }
                    }
                    else
                    {
                        // Nested objects, arrays and non-string values recurse, so a
                        // credential-named key above a nested object does not by itself redact
                        // that object's contents.
                        scrubbedObj[kvp.Key] = ScrubJsonNode(kvp.Value);
                    }
                }
                return scrubbedObj;
            }
            case JsonArray arr:
            {
                JsonArray scrubbedArr = new JsonArray();
                foreach (JsonNode item in arr)
                {
                    // Array elements have no property key, so strings inside arrays get only
                    // pattern scrubbing.
                    scrubbedArr.Add(ScrubJsonNode(item));
                }
                return scrubbedArr;
            }
            case JsonValue val:
            {
                if (CrystalCodec.TryGetString(val, out string str))
                {
                    return JsonValue.Create(CredentialPatterns.Scrub(str, RedactedMarker));
                }
                // Numbers, booleans and other non-string values are copied unchanged.
                return node.DeepClone();
            }
            default:
                return node.DeepClone();
        }
    }

    private static bool TryParseStrictJsonObjectOrArray(string text, out JsonNode parsed)
    {
        parsed = null;
        string trimmed = text.Trim();
        // Only text that starts with '{' or '[' after trimming is parsed, so bare numbers, quoted
        // strings and true stay text. "[1,2]" parses to an array, while "{bad" throws and falls
        // back.
        if (trimmed.Length < 2 || (trimmed[0] != '{' && trimmed[0] != '['))
        {
            return false;
        }

        try
        {
            JsonNode node = JsonNode.Parse(trimmed);
            if (node is JsonObject || node is JsonArray)
            {
                parsed = node;
                return true;
            }
        }
        catch (JsonException)
        {
            // Not valid JSON object/array; fall back to text
        }

        return false;
    }

    private static string ExtractCombinedMcpText(JsonArray mcpContent)
    {
        // Returns null only for a missing or empty array; an array with no text items gives an
        // empty string.
        if (mcpContent == null || mcpContent.Count == 0)
        {
            return null;
        }

        StringBuilder sb = new StringBuilder();
        foreach (JsonNode item in mcpContent)
        {
            if (item is JsonObject obj && 
                CrystalCodec.TryGetString(obj["type"], out string type) && 
                string.Equals(type, "text", StringComparison.Ordinal) && 
                CrystalCodec.TryGetString(obj["text"], out string text))
            {
                // Text items are joined with a newline, and items of any other type are skipped.
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(text);
            }
        }
        return sb.ToString();
    }

    private static string TakeUtf8Tail(string text, int maxBytes)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= maxBytes)
        {
            return text;
        }

        // Starting at the last maxBytes bytes may land inside a multi-byte character, so
        // continuation bytes are skipped. The result can be shorter than maxBytes but never
        // longer. For "aé€" (6 bytes) with maxBytes 4, start 2 is the second byte of "é", so
        // decoding begins at 3 and returns "€".
        int start = bytes.Length - maxBytes;

        // Boundary-safe tail truncation: skip continuation bytes (0x80-0xBF) at the start
        while (start < bytes.Length && (bytes[start] & 0xC0) == 0x80)
        {
            start++;
        }

        return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
    }
}
