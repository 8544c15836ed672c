/*
 * Data class that System.Text.Json reads and writes under the lowercase names set by its
 * attributes; every string property defaults to a non-null value, and FileName fixes the name the
 * envelope is stored under.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// On-disk signature envelope stored as <c>SIGNATURE.json</c>.
/// </summary>
public sealed class SkillPackageSignatureFile
{
    public const string FileName = "SIGNATURE.json";

    [JsonPropertyName("format")]
    public string Format { get; set; } = "swarm.skill.signature";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>
    /// Stored as given; this class neither computes nor checks the hash.
    /// </summary>
    [JsonPropertyName("digestSha256")]
    public string DigestSha256 { get; set; } = "";

    [JsonPropertyName("publisher")]
    public string Publisher { get; set; } = "TelmeDex";

}
