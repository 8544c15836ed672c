using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// JSON source generation context for the Vibes app definition and the
/// view, filter, sort, aggregate and workflow-guard types it reaches.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
