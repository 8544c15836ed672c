using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Source-generated serializer context for <see cref="VibeAppDefinition"/>.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
