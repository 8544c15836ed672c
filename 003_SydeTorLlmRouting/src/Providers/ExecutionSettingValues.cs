using System.Globalization;
using System.Text.Json;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Reads the values of a call's execution settings, whether set in code or read back from JSON.</summary>
internal static class ExecutionSettingValues
{
    /// <summary>Settings read back from JSON arrive as JsonElement; they become plain numbers, text and flags.</summary>
    internal static object? Plain(object? value) => value is JsonElement element
        ? element.ValueKind switch
        {
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        }
        : value;

    internal static double? ToDouble(object? value) => Plain(value) switch
    {
        null or bool => null,
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
        IConvertible convertible => convertible.ToDouble(CultureInfo.InvariantCulture),
        _ => null
    };
}
