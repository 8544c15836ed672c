using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Reads a boolean tool argument that a model sent as true/false, as a string ("true", "no",
/// "1") or as a number (0 is false, any other number true). Writes a plain JSON boolean.
/// </summary>
internal sealed class FlexibleBooleanJsonConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                return reader.TryGetDouble(out var number) && number != 0;
            case JsonTokenType.String:
                var text = reader.GetString()?.Trim();
                if (bool.TryParse(text, out var parsed)) return parsed;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric)) return numeric != 0;
                return text?.ToLowerInvariant() switch
                {
                    "yes" or "y" or "on" => true,
                    "no" or "n" or "off" or "" => false,
                    _ => throw new JsonException($"'{text}' is not a boolean."),
                };
            default:
                throw new JsonException($"Expected a boolean, found {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
