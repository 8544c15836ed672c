/*
 * Holds the checked facts that admit one inference provider and model: hashes of the executable,
 * provider pack, source evidence and non-secret configuration, with verification flags and
 * authentication details.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions;

namespace SydeTor.LlmRouting.Services;

public sealed record InferenceAdmissionEvidence
{
    /// <summary>
    /// Defaults to 2 unless an initializer sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    /// <summary>
    /// Every required member must be set in the object initializer, or the code does not compile.
    /// </summary>
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public required string ExecutablePath { get; init; }
    public required string ExecutableSha256 { get; init; }
    public required string ProviderPackSha256 { get; init; }
    public required IReadOnlyList<string> InferenceArgumentTemplate { get; init; }
    public required string SourceEvidencePath { get; init; }
    public required string SourceEvidenceSha256 { get; init; }
    public required string SourceEvidenceStatus { get; init; }
    public DateTimeOffset VerifiedAtUtc { get; init; }
    public bool NativeToolSurfacesDisabled { get; init; }
    public bool InferenceVerified { get; init; }
    /// <summary>
    /// Optional text members default to "" rather than null.
    /// </summary>
    public string CliHomePath { get; init; } = "";
    public string CliHomeEnvironmentVariable { get; init; } = "";
    public IReadOnlyList<string> ConfigurationInventoryRoots { get; init; } = [];
    /// <summary>
    /// Each instance gets its own empty dictionary, exposed only through the read-only interface.
    /// </summary>
    public IReadOnlyDictionary<string, string> NonSecretConfigurationHashes { get; init; } =
        new Dictionary<string, string>();
    public bool AuthenticationFilePresent { get; init; }
    public string AuthenticationStorageMode { get; init; } = "";
    public string AuthenticationHealthEvidencePath { get; init; } = "";
    public string AuthenticationHealthEvidenceSha256 { get; init; } = "";
}
