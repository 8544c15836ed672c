using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// One entry inside a skill package: the file's <see cref="RelativePath"/>
/// and <see cref="Sha256Hex"/>, the hex SHA-256 of the file's bytes.
/// </summary>
public sealed record SkillPackageFileDigest(
    [property: JsonPropertyName("path")] string RelativePath,
    [property: JsonPropertyName("sha256")] string Sha256Hex);
