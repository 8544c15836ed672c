using System.Text.Json;

namespace SydeTor.Abstractions.Serialization;

/// <summary>Shared serializer settings.</summary>
public static class SwarmJsonOptions
{
    /// <summary>For reading and writing external HTTP APIs: web defaults (camel case, case-insensitive names, numbers from strings).</summary>
    public static JsonSerializerOptions ExternalApi { get; } = CreateReadOnly(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private static JsonSerializerOptions CreateReadOnly(JsonSerializerOptions options)
    {
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
