using System.Text.Json.Serialization;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// SHA-256 hash of a single file in a skill package.
/// </summary>
public sealed record SkillPackageFileDigest(
    [property: JsonPropertyName("path")] string RelativePath,
    [property: JsonPropertyName("sha256")] string Sha256Hex);

/// <summary>
/// Manifest listing the files of a skill package and their hashes.
/// </summary>
public sealed class SkillPackageDigest
{
    /// <summary>
    /// Format and version defaults apply when the JSON omits these fields.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "swarm.skill.package";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Paths are relative to the package root; the list defaults to empty when absent.
    /// </summary>
    [JsonPropertyName("files")]
    public List<SkillPackageFileDigest> Files { get; set; } = [];
}
