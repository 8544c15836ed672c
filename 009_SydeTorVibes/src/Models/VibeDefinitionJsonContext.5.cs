using System.Text.Json.Serialization;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Models;

[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
