namespace SydeTor.Vibes.Models;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[System.Text.Json.Serialization.JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
