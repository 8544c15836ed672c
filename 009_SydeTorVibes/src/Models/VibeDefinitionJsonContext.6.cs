using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// AOT-safe source-generated JSON context for vibe definition serialization.
/// The root type VibeAppDefinition transitively references all nested types.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext
{
}
