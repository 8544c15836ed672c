namespace SydeTor.Vibes.Models
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(VibeAppDefinition))]
    public partial class VibeDefinitionJsonContext : JsonSerializerContext
    {
    }
}
