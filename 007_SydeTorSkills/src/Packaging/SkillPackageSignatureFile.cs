using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// Lanverel signing format for Swarm skill packages.
///
/// Each signed package contains a <c>SIGNATURE.json</c> entry holding this
/// signature envelope.
/// </summary>
public sealed class SkillPackageSignatureFile
{
    /// <summary>
    /// The entry is looked up by this exact name inside the package.
    /// </summary>
    public const string FileName = "SIGNATURE.json";

    /// <summary>Envelope marker. Defaults to "swarm.skill.signature".</summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "swarm.skill.signature";

    /// <summary>
    /// A newly created envelope already carries the format marker and version 1.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Empty-string defaults mean unset fields serialize as "" rather than null.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    [JsonPropertyName("digestSha256")]
    public string DigestSha256 { get; set; } = "";

    [JsonPropertyName("publisher")]
    public string Publisher { get; set; } = "Lanverel";
}
