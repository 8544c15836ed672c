using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Binds named invocation arguments onto a CLR type. This is the single place where
/// the small argument map becomes a typed request — the generic Service Web UI is
/// meant to be used as-is, so the HTTP and C#-service adapters share this mechanism
/// instead of the UI conforming to whatever one adapter expects.
/// </summary>
public static class ServiceArgumentBinder
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. The explicit reflection
    /// resolver lets GetTypeInfo describe any runtime type passed in.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>
    /// Serializes the arguments into a JSON object keyed by property name and
    /// deserializes it into <paramref name="inputType"/>. Property matching is
    /// case-insensitive so documented examples stay forgiving, and nested values are
    /// bound structurally: a structured argument (say an HTTP header map) binds into
    /// that member directly, while a scalar argument bound to a structured member is
    /// parsed as JSON text so hand-typed values still work.
    /// </summary>
    public static object? Deserialize(
        IReadOnlyDictionary<string, object?> arguments,
        Type inputType)
    {
        // Keyed by JSON property name, ignoring case. Two property names that differ only in case
        // make ToDictionary throw.
        var properties = Options.GetTypeInfo(inputType)
            .Properties.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var body = new JsonObject();
        foreach (var (name, value) in arguments)
        {
            var node = JsonSerializer.SerializeToNode(value, Options);
            // Only a string argument aimed at a known non-string member is reparsed. For example,
            // "42" bound to an int becomes 42, and "{\"a\":1}" becomes an object. Unknown names
            // pass through as serialized.
            if (properties.TryGetValue(name, out var property)
                && property.PropertyType != typeof(string)
                && node is JsonValue scalar
                && scalar.TryGetValue(out string? text))
            {
                try
                {
                    node = JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    // Keep the string: the type author documents what their members accept.
                }
            }

            body[name] = node;
        }
        // A value that still doesn't fit its member throws JsonException here.
        return body.Deserialize(inputType, Options);
    }
}
