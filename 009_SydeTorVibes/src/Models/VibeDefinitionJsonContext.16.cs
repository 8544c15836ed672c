#pragma warning disable CA1050

namespace SydeTor.Vibes.Models
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON serialization context for vibe definition types.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(VibeAppDefinition))]
    public partial class VibeDefinitionJsonContext : JsonSerializerContext
    {
    }
}
