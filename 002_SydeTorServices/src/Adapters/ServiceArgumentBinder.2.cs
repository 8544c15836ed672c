using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Deserializes caller-supplied tool arguments AGAINST a service's input type rather than
/// coercing them by hand. A JSON string supplied for a non-string property is parsed as JSON
/// when it can be. Binding here means the declared type is the only place coercion is
/// decided: string stays an opaque scalar.
/// </summary>
public static class ServiceArgumentBinder
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public static object? Deserialize(IReadOnlyDictionary<string, object?> arguments, Type inputType)
    {
        // Property names match case-insensitively, mirroring the web defaults used for
        // deserialization.
        var declared = Options.GetTypeInfo(inputType).Properties
            .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var node = new JsonObject();
        foreach (var (name, value) in arguments)
        {
            var element = JsonSerializer.SerializeToNode(value, Options);
            // Only a string supplied for a non-string property is reparsed, so "42" binds to an
            // int while a string property keeps "42" verbatim.
            if (declared.TryGetValue(name, out var property)
                && property.PropertyType != typeof(string)
                && element is JsonValue raw && raw.TryGetValue<string>(out var text))
            {
                // When parsing fails the original string is kept, and the final deserialization
                // decides whether it fits the type.
                try { element = JsonNode.Parse(text); }
                catch (JsonException) { }
            }
            node[name] = element;
        }
        return node.Deserialize(inputType, Options);
    }
}
