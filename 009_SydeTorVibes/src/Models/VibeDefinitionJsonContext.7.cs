using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Source-generated System.Text.Json context for
/// <see cref="VibeAppDefinition"/> and the records it owns:
/// <see cref="VibeField"/>.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
