using System.Text.Json.Serialization;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// The deterministic, order-independent manifest a Skill package is signed against.
/// Files are sorted by ordinal relative path, serialized without indentation,
/// then optionally signed.
/// </summary>
public sealed class SkillPackageDigest
{
    /// <summary>
    /// Format, Version and Name are part of the signed bytes, in declaration order, so changing a
    /// default or reordering these properties breaks every existing signature.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "swarm.skill.package";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("files")] public List<SkillPackageFileDigest> Files { get; set; } = new();
}
