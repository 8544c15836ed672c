using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Source-generated JSON metadata for vibe-app definitions.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext
{
}
