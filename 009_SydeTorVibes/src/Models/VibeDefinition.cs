/*
 * Defines plain settable models for starter presets and learned instructions, plus a JSON context
 * whose Metadata generation mode precomputes type metadata for VibeAppDefinition at compile time,
 * so serializing through it avoids runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>Agent card preset: “help me write a learning schedule” vs empty chat, etc. Id is stable; <see cref="StarterMessage"/> can change between revs.</summary>
public sealed class VibeStarterPresetDefinition
{
    /// <summary>
    /// Defaults to an empty string, as do the other text properties, so a bundle that omits the
    /// field deserializes to "" rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Shown on the chip / button (e.g. “help me write a schedule”).</summary>
    public string Title { get; set; } = "";
    /// <summary>Stuffed into the composer when the user picks this card; empty = start with a blank message box.</summary>
    public string StarterMessage { get; set; } = "";
}

/// <summary>
/// Pairs one learned rule with a flag; both properties have public setters so the serializer can
/// fill them from a bundle.
/// </summary>
public sealed class VibeLearnedInstruction
{
    /// <summary>Durable rule the agent’s model should apply every subsequent run (merged from user teaching notes after a vibe run).</summary>
    public string Instruction { get; set; } = "";

    /// <summary>Reserved for future pinning semantics; defaults to <c>false</c>.</summary>
    public bool Pinned { get; set; }
}

/// <summary>Source-generated serialization metadata for vibe app bundles.</summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext
{
}
