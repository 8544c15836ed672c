using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Source-generated JSON serializer context for AOT safety —
/// no reflection-based serialization in the engine.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
