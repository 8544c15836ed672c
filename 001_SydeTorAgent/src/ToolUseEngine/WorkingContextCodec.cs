/*
 * Converts a list of chat messages to and from a JSON array of role/parts objects, hashes that
 * form, and picks a split index that keeps tool calls with their results. Serialize and
 * Deserialize share the part format from ChatTranscriptJson, and Digest hashes Serialize output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using Enc = System.Text.Encoding;

namespace SydeTor.Agent.ToolUseEngine;

public static class WorkingContextCodec
{
    public static string Serialize(IReadOnlyList<ChatMessage> messages)
    {
        return new JsonArray(messages.Select(m => (JsonNode)new JsonObject {
            ["role"] = ChatTranscriptJson.RoleToString(m.Role),
            ["parts"] = JsonNode.Parse(ChatTranscriptJson.Serialize(m.Parts))
        }).ToArray()).ToJsonString();
    }

    public static List<ChatMessage> Deserialize(string json)
    {
        // A root that is not an array throws. So does any element that lacks a parts array or has
        // a role outside the four names.
        if (JsonNode.Parse(json) is not JsonArray a)
            throw new InvalidDataException("Invalid working-context projection.");
        return a.Select(static n => n is JsonObject o && o["parts"] is JsonArray p &&
            o["role"]?.GetValue<string>() is "system" or "user" or "assistant" or "tool"
                ? new ChatMessage(ChatTranscriptJson.RoleFromString(o["role"]!.GetValue<string>()),
                    ChatTranscriptJson.Deserialize(p.ToJsonString()))
                : throw new InvalidDataException("Invalid working-context message.")).ToList();
    }

    /// <summary>
    /// Drops reasoning, compaction, output and configuration-update parts before hashing, so lists
    /// that differ only in those parts give the same hex digest.
    /// </summary>
    public static string Digest(IReadOnlyList<ChatMessage> messages) =>
        Convert.ToHexString(SHA256.HashData(Enc.UTF8.GetBytes(Serialize(messages.Select(static m => new ChatMessage(
            m.Role, m.Parts.Where(static p => p is not ResponsesReasoningPart and not ResponsesCompactionPart and
                not ResponsesOutputPart and not ResponsesConfigurationUpdatePart).ToArray())).ToArray()))));

    /// <summary>
    /// Returns the largest index at or below the clamped proposal where every earlier tool use also
    /// has its result earlier. Duplicate ids, or a result whose use comes in a later message or is
    /// absent, give 0.
    /// </summary>
    public static int SafeBoundary(IReadOnlyList<ChatMessage> messages, int proposed)
    {
        int boundary = Math.Clamp(proposed, 0, messages.Count);
        Dictionary<string,int> uses = new(StringComparer.Ordinal), results = new(StringComparer.Ordinal);
        for (int i = 0; i < messages.Count; i++) foreach (var part in messages[i].Parts)
        {
            if (part is ToolUsePart use && !uses.TryAdd(use.Id, i)) return 0;
            if (part is ToolResultPart result && !results.TryAdd(result.ToolUseId, i)) return 0;
        }
        foreach (var use in uses.OrderByDescending(pair => pair.Value))
        {
            if (use.Value >= boundary) continue;
            // Going in descending order lets a lowered boundary still catch earlier uses. For
            // example, with uses at 5 and 2, results at 9 and 6, and a proposal of 8, the boundary
            // first moves to 5, then to 2.
            if (!results.TryGetValue(use.Key, out int result) || result >= boundary) boundary = use.Value;
        }
        foreach (var pair in results)
            if (!uses.TryGetValue(pair.Key, out int use) || use > pair.Value) return 0;
        return boundary;
    }
}
