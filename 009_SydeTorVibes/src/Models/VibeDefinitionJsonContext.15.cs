using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

[JsonSerializable(typeof(VibeAppDefinition))]
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
public partial class VibeDefinitionJsonContext : JsonSerializerContext
{
}
