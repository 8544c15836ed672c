/*
 * Converts a message's content parts to a JSON array of objects tagged by a "type" field and back
 * again, and maps chat roles to and from lowercase names. Serialize is strict and throws on a part
 * type it does not know. Deserialize is lenient: it skips malformed or unknown entries and drops
 * provider-native entries that lack a required item or binding, while text, tool and image entries
 * fill absent fields with defaults. Nested JSON nodes are deep-cloned in both directions, because
 * a JsonNode can belong to only one parent and cloning keeps the part's own node detached from the
 * array.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Serializes and deserializes <see cref="ChatMessage.Parts"/> as JSON part
/// objects, not provider-native message shapes.
/// </summary>
public static class ChatTranscriptJson
{
    /// <summary>
    /// Each part becomes one array element at the same index, so part order survives a round trip.
    /// Example: [TextPart("hi"), ImagePart] becomes
    /// [{"type":"text","text":"hi"},{"type":"image","media_type":...,"data":...}].
    /// </summary>
    public static string Serialize(IReadOnlyList<ChatContentPart> parts)
    {
        var arr = new JsonArray();

        foreach (var p in parts)
        {
            switch (p)
            {
                case TextPart t:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = t.Text,
                        });
                    break;
                case ReasoningPart r:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "reasoning",
                            ["text"] = r.Text,
                        });
                    break;
                // Provider-native parts keep their raw item JSON as it is. Their binding is
                // written with default JsonSerializer options, and Deserialize reads it back with
                // the same defaults, so the property names match in both directions.
                case ResponsesReasoningPart rr:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "responses_reasoning",
                            ["item"] = rr.Item.DeepClone(),
                            ["binding"] = JsonSerializer.SerializeToNode(rr.Binding),
                        });
                    break;
                case ResponsesCompactionPart rc:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "responses_compaction",
                            ["items"] = rc.Items.DeepClone(),
                            ["binding"] = JsonSerializer.SerializeToNode(rc.Binding),
                        });
                    break;
                case ResponsesConfigurationUpdatePart ru:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "responses_configuration_update",
                            ["effort"] = ru.Effort,
                            ["binding"] = JsonSerializer.SerializeToNode(ru.Binding),
                        });
                    break;
                case ResponsesOutputPart ro:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "responses_output",
                            ["items"] = ro.Items.DeepClone(),
                            ["binding"] = JsonSerializer.SerializeToNode(ro.Binding),
                        });
                    break;
                // When NativeComputerCall is absent it is written as a JSON null. Deserialize
                // reads that null back as a null property.
                case ToolUsePart u:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "tool_use",
                            ["id"] = u.Id,
                            ["name"] = u.Name,
                            ["input"] = u.Input.DeepClone(),
                            ["is_native_async"] = u.IsNativeAsync,
                            ["native_computer_call"] = u.NativeComputerCall?.DeepClone(),
                        });
                    break;
                // Only the tool-use id, the text content and the error flag are written for a
                // result.
                case ToolResultPart res:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = res.ToolUseId,
                            ["content"] = res.Content,
                            ["is_error"] = res.IsError,
                        });
                    break;
                case ImagePart img:
                    arr.Add(
                        new JsonObject
                        {
                            ["type"] = "image",
                            ["media_type"] = img.MediaType,
                            ["data"] = img.Base64Data,
                        });
                    break;
                // Throwing here means a part is never lost without notice. A new ChatContentPart
                // subtype needs a case here, and also one in Deserialize, or it is dropped on
                // read.
                default:
                    throw new InvalidOperationException(
                        $"Unknown content part type: {p.GetType().FullName}");
            }
        }

        return arr.ToJsonString();
    }

    public static IReadOnlyList<ChatContentPart> Deserialize(string json)
    {
        // Blank input returns an empty list. So does JSON that parses to anything other than an
        // array, such as an object, a number or the literal null. Malformed JSON still throws from
        // JsonNode.Parse.
        if (string.IsNullOrWhiteSpace(json))
            return [];

        var root = JsonNode.Parse(json) as JsonArray;

        if (root is null)
            return [];

        var list = new List<ChatContentPart>(root.Count);

        foreach (var node in root)
        {
            // Array elements that are not objects, such as strings or nulls, are skipped. Entries
            // with a missing or unrecognized type fall through the switch without a match and are
            // also dropped.
            if (node is not JsonObject o)
                continue;

            // If the type value is present but is not a JSON string, this explicit cast throws
            // instead of skipping the entry.
            var type = (string?)o["type"];

            switch (type)
            {
                case "text":
                    list.Add(new TextPart((string?)o["text"] ?? ""));
                    break;
                case "reasoning":
                    list.Add(new ReasoningPart((string?)o["text"] ?? ""));
                    break;
                case "responses_reasoning":
                    {
                        // Inside the switch, continue moves on to the next array element, so the
                        // entry is dropped. The nested item must itself be an object whose type is
                        // "reasoning". A missing binding is allowed here and leaves Binding null,
                        // unlike the compaction, update and output cases, which require one.
                        if (o["item"] is not JsonObject item || (string?)item["type"] != "reasoning")
                            continue;

                        list.Add(
                            new ResponsesReasoningPart((JsonObject)item.DeepClone())
                            {
                                Binding = o["binding"] is { } bind
                                    ? JsonSerializer.Deserialize<ProviderContextBinding>(bind)
                                    : null,
                            });
                        break;
                    }
                case "responses_compaction":
                    {
                        // Both the items array and the binding are required. A binding stored as a
                        // JSON null reads as null from the indexer, so it fails this pattern and
                        // the entry is dropped.
                        if (o["items"] is not JsonArray items || o["binding"] is not { } bindNode)
                            continue;

                        var cbind =
                            JsonSerializer.Deserialize<ProviderContextBinding>(bindNode);

                        // This null check ensures the binding passed to the constructor is never
                        // null.
                        if (cbind is null)
                            continue;

                        list.Add(new ResponsesCompactionPart((JsonArray)items.DeepClone(), cbind));
                        break;
                    }
                case "responses_configuration_update":
                    {
                        // Effort must be a JSON string. If either the effort or the binding is
                        // missing, the entry is dropped.
                        var effort = (string?)o["effort"];

                        if (effort is null || o["binding"] is not { } updateBindNode)
                            continue;

                        var ubind = JsonSerializer.Deserialize<ProviderContextBinding>(updateBindNode);

                        if (ubind is null)
                            continue;

                        list.Add(new ResponsesConfigurationUpdatePart(effort, ubind));
                        break;
                    }
                case "responses_output":
                    {
                        if (o["items"] is not JsonArray items || o["binding"] is not { } outNode)
                            continue;

                        var obind = JsonSerializer.Deserialize<ProviderContextBinding>(outNode);

                        if (obind is null)
                            continue;

                        list.Add(new ResponsesOutputPart((JsonArray)items.DeepClone(), obind));
                        break;
                    }
                case "tool_use":
                    {
                        // A missing or non-object input becomes an empty object. A missing id gets
                        // a fresh GUID in "N" format (32 hex digits), so every restored tool use
                        // has an id, although no stored tool_result can refer to it. A native
                        // computer call that is not an object, including JSON null, becomes null.
                        var input =
                            o["input"] as JsonObject ?? [];

                        list.Add(
                            new ToolUsePart(
                                (string?)o["id"] ?? Guid.NewGuid().ToString("N"),
                                (string?)o["name"] ?? "",
                                (JsonObject)input.DeepClone())
                            {
                                IsNativeAsync =
                                    (bool?)o["is_native_async"] ?? false,
                                NativeComputerCall = o["native_computer_call"]?.DeepClone() as JsonObject,
                            });

                        break;
                    }
                // Missing fields default to an empty tool-use id, empty content and a non-error
                // result.
                case "tool_result":
                    list.Add(
                        new ToolResultPart(
                            (string?)o["tool_use_id"] ?? "",
                            (string?)o["content"] ?? "",
                            (bool?)o["is_error"] ?? false));

                    break;
                // The constructor takes the data first and the media type second. A missing media
                // type falls back to image/png.
                case "image":
                    list.Add(
                        new ImagePart(
                            (string?)o["data"] ?? "",
                            (string?)o["media_type"] ?? "image/png"));

                    break;
            }
        }

        return list;
    }

    /// <summary>
    /// Enum values outside the four roles are written as "user".
    /// </summary>
    public static string RoleToString(ChatRole role) =>
        role switch
        {
            ChatRole.User => "user",
            ChatRole.Assistant => "assistant",
            ChatRole.Tool => "tool",
            ChatRole.System => "system",
            _ => "user",
        };

    /// <summary>
    /// Matching ignores case, and unknown names map to User, so any of the four defined roles
    /// survives a round trip. Example: "Assistant" lowers to "assistant" and gives
    /// ChatRole.Assistant, while "bot" gives ChatRole.User. The role must not be null, because
    /// calling ToLowerInvariant on null throws.
    /// </summary>
    public static ChatRole RoleFromString(string role) =>
        role.ToLowerInvariant() switch
        {
            "user" => ChatRole.User,
            "assistant" => ChatRole.Assistant,
            "tool" => ChatRole.Tool,
            "system" => ChatRole.System,
            _ => ChatRole.User,
        };
}
