/*
 * Turns any string into a repeatable Guid and reads JSON input that arrives either as an object or
 * as a JSON-encoded string into a JsonObject, falling back to an empty object.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.AppControl;

public static class AppControlInput
{
    /// <summary>
    /// Takes the first 16 of the 32 SHA-256 bytes of the UTF-8 text, so equal strings always give
    /// the same Guid.
    /// </summary>
    public static Guid StableId(string value) => new(SHA256.HashData(Encoding.UTF8.GetBytes(value))[..16]);

    public static JsonObject ParseObject(JsonElement input)=>input.ValueKind switch{ JsonValueKind.Object=>JsonNode.Parse(input.GetRawText())!.AsObject(),
     JsonValueKind.String=>TryParseObject(input.GetString())??[],_=>[]};

    /// <summary>
    /// A string value is parsed as JSON text; an object node is returned as is; anything else,
    /// including null, gives an empty object.
    /// </summary>
    public static JsonObject ParseObject(JsonNode? input)=>(input as JsonValue)?.TryGetValue<string>(out var text)==true?TryParseObject(text)??[]:input as JsonObject??[];
    /// <summary>
    /// Blank text, malformed JSON and JSON that is not an object all yield null.
    /// </summary>
    private static JsonObject? TryParseObject(string? text)
    {try{return string.IsNullOrWhiteSpace(text)?null:JsonNode.Parse(text) as JsonObject;}catch(JsonException){return null;}}
}
