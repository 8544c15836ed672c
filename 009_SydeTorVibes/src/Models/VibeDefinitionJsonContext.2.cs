namespace SydeTor.Vibes.Models;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
