using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

// Source-generated metadata means definition (de)serialization
// works under NativeAOT trim/publish without reflection.
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;
