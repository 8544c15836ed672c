using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Models;

[JsonSerializable(typeof(VibeAppDefinition))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
