/*
 * Admits a local HTTP inference route only when a pinned JSON proof file, and the health receipt
 * it points to, both match their hashes and agree with the configured provider, model and loopback
 * endpoint. The validator keeps the proof path, its expected hash and the route from construction,
 * and each validation rereads both files from disk. ValidateEvidenceCore checks the proof's own
 * fields and limits first, then the receipt's fields, then the optional server identity.
 * ValidateModelCapabilityEvidence runs that full admission before comparing a capability
 * declaration with the receipt. Rejections raised here go through Denied as
 * UnauthorizedAccessException.
 */
using System.Text.Json;
using System.Net;
using System.Security.Cryptography;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public interface IInferenceAdmission
{
    InferenceAdmissionIdentity Identity => null!;
    /// <summary>
    /// Refusal is signalled by throwing; returning normally means the route was admitted.
    /// </summary>
    void Validate();
}

/// <summary>
/// Properties marked required must be present in the proof JSON, or deserialization throws a
/// JsonException, which ValidateEvidence turns into a denial.
/// </summary>
public sealed record DirectTextHttpAdmissionEvidence
{
    public int SchemaVersion { get; init; } = 1;
    public string Transport { get; init; } = "direct-text-http";
    public string Protocol { get; init; } = "ollama-native-v1";
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public required string Endpoint { get; init; }
    public required string ServerVersion { get; init; }
    public required string ModelDigest { get; init; }
    public long ModelBytes { get; init; }
    public LocalInferenceServerIdentity? ServerIdentity { get; init; }
    public required string SourceEvidencePath { get; init; }
    public required string SourceEvidenceSha256 { get; init; }
    public string SourceEvidenceStatus { get; init; } = "PASS_READONLY_DIRECT_TEXT_HTTP_HEALTH";
    public DateTimeOffset VerifiedAtUtc { get; init; }
    public int MaximumContextTokens { get; init; } = 16384;
    public int MaximumOutputTokens { get; init; } = 4096;
    public int MaximumRequestBytes { get; init; } = 1048576;
    public int MaximumResponseBytes { get; init; } = 8388608;
    public int TimeoutSeconds { get; init; } = 180;
}

public sealed class DirectTextHttpAdmissionValidator : IInferenceAdmission
{
    /// <summary>
    /// Web defaults match properties case-insensitively with camelCase names, so a proof key
    /// "modelDigest" fills ModelDigest.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These are set once by the constructor, and every validation compares the files against them.
    /// </summary>
    string proofPath, proofSha256, provider, model, endpoint; bool requireServer;
    public DirectTextHttpAdmissionValidator(string proofPath, string proofSha256, string provider, string model,
        string endpoint, bool requireServerIdentity = true)
        => (this.proofPath, this.proofSha256, this.provider, this.model, this.endpoint, requireServer) = (proofPath, proofSha256, provider, model, endpoint, requireServerIdentity);
    public string EvidencePath => proofPath; public string EvidenceSha256 => proofSha256;
    /// <summary>
    /// Built from the constructor arguments rather than the proof file, so it is available before
    /// any validation has run.
    /// </summary>
    public InferenceAdmissionIdentity Identity => new(provider, model, proofSha256);
    public void Validate() => ValidateEvidence();
    public DirectTextHttpAdmissionEvidence ValidateEvidence()
    {
        // The filter turns parse, IO and argument failures into the same denial type; any other
        // exception type propagates unchanged.
        try { return ValidateEvidenceCore(); }
        catch (Exception exception) when (exception is JsonException or IOException or
            InvalidOperationException or ArgumentException)
        {
            throw Denied("HTTP evidence could not be safely read and validated.");
        }
    }
    private DirectTextHttpAdmissionEvidence ValidateEvidenceCore()
    {
        // A relative path is refused so that the file read does not depend on the current working
        // directory.
        if (!Path.IsPathFullyQualified(proofPath) || !File.Exists(proofPath))
            throw Denied("HTTP evidence is missing or changed.");
        byte[] proofBytes = File.ReadAllBytes(proofPath);
        // Convert.ToHexString produces uppercase hex, and SameHash ignores case, so an expected
        // hash written in lowercase still matches.
        if (!SameHash(Sha256Hex(proofBytes), proofSha256))
            throw Denied("HTTP evidence is missing or changed.");
        // The file is read once, and the same bytes that were hashed are the ones parsed here.
        DirectTextHttpAdmissionEvidence evidence = JsonSerializer.Deserialize<DirectTextHttpAdmissionEvidence>(
            proofBytes, Json) ?? throw Denied("HTTP evidence is invalid.");
        if (requireServer && evidence.ServerIdentity is null)
            throw Denied("Current OS-backed local server identity is required.");
        // This throws a denial when the configured endpoint itself is not literal loopback, before
        // the proof is compared with it.
        Uri current = ReviewedEndpoint(endpoint);
        byte[] receipt;
        // Because of short-circuiting, receipt is read only after every earlier check has passed.
        // Accepted windows are: VerifiedAtUtc within the last day and at most 5 minutes ahead;
        // context tokens 1024–32768; output tokens 1–8192; request bytes 4096–1048576; response
        // bytes 4096–16777216; timeout 10–600 seconds. ModelDigest must be exactly 64 hex
        // characters, the length of a SHA-256 digest.
        if (evidence.SchemaVersion != 1 || evidence.Transport != "direct-text-http"
            || evidence.Protocol != "ollama-native-v1" || evidence.Provider != provider || evidence.Model != model
            || ReviewedEndpoint(evidence.Endpoint) != current || string.IsNullOrWhiteSpace(evidence.ServerVersion)
            || evidence.ModelBytes <= 0 || evidence.ModelDigest.Length != 64
            || evidence.ModelDigest.Any(static c => !Uri.IsHexDigit(c))
            || evidence.SourceEvidenceStatus != "PASS_READONLY_DIRECT_TEXT_HTTP_HEALTH"
            || evidence.VerifiedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5)
            || evidence.VerifiedAtUtc < DateTimeOffset.UtcNow.AddDays(-1)
            || evidence.MaximumContextTokens is < 1024 or > 32768 || evidence.MaximumOutputTokens is < 1 or > 8192
            || evidence.MaximumRequestBytes is < 4096 or > 1048576
            || evidence.MaximumResponseBytes is < 4096 or > 16777216 || evidence.TimeoutSeconds is < 10 or > 600
            || !Path.IsPathFullyQualified(evidence.SourceEvidencePath) || !File.Exists(evidence.SourceEvidencePath)
            || !SameHash(Sha256Hex(receipt = File.ReadAllBytes(evidence.SourceEvidencePath)), evidence.SourceEvidenceSha256))
            throw Denied("The exact local transport, route, artifact or bounded evidence changed.");
        using JsonDocument doc = JsonDocument.Parse(receipt);
        JsonElement root = doc.RootElement;
        // Each field must be a JSON string equal ordinally to the proof's value. The endpoint is
        // matched against the raw proof string, not the normalized one. A modelBytes value that is
        // not a number makes GetInt64 throw InvalidOperationException, which becomes a denial.
        if (!StringIs(root, "status", evidence.SourceEvidenceStatus) || !StringIs(root, "provider", provider)
            || !StringIs(root, "model", model) || !StringIs(root, "endpoint", evidence.Endpoint)
            || !StringIs(root, "serverVersion", evidence.ServerVersion) || !StringIs(root, "modelDigest", evidence.ModelDigest)
            || !root.TryGetProperty("modelBytes", out JsonElement bytes) || bytes.GetInt64() != evidence.ModelBytes
            || !root.TryGetProperty("observedAtUtc", out JsonElement at) || !at.TryGetDateTimeOffset(out DateTimeOffset observedAt)
            || observedAt < DateTimeOffset.UtcNow.AddDays(-1) || observedAt > DateTimeOffset.UtcNow.AddMinutes(5))
            throw Denied("The actual read-only server/model health receipt does not bind this route.");
        // When requireServer is false and the proof has no identity, this block is skipped.
        // Otherwise the receipt's serverIdentity must deserialize to an equal value before the
        // OS-level check runs against the endpoint.
        if (evidence.ServerIdentity is not null)
        {
            if (!root.TryGetProperty("serverIdentity", out JsonElement identity)
                || JsonSerializer.Deserialize<LocalInferenceServerIdentity>(identity, Json) != evidence.ServerIdentity)
                throw Denied("The OS-observed server identity receipt does not bind this route.");
            LocalInferenceServerIdentityValidator.Validate(evidence.ServerIdentity, evidence.Endpoint);
        }
        return evidence;
    }
    /// <summary>
    /// The receipt is read and hashed again because it may have changed since ValidateEvidence read
    /// it; parse errors from this read are not converted by the catch in ValidateEvidence.
    /// Transport is compared with the proof's Protocol. ObservedAtUtc must fall within one minute
    /// of now. Capabilities are compared as ordinal sets, so ["chat","tools","chat"] matches a
    /// declaration of {"tools","chat"}.
    /// </summary>
    public void ValidateModelCapabilityEvidence(LlmModelCapabilityEvidence evidence)
    {
        DirectTextHttpAdmissionEvidence admission = ValidateEvidence();
        byte[] receipt = File.ReadAllBytes(admission.SourceEvidencePath);
        using JsonDocument doc = JsonDocument.Parse(receipt);
        if (!SameHash(Sha256Hex(receipt), admission.SourceEvidenceSha256)
            || evidence.Provider != admission.Provider || evidence.Model != admission.Model
            || evidence.Transport != admission.Protocol
            || ReviewedEndpoint(evidence.Endpoint) != ReviewedEndpoint(admission.Endpoint)
            || !SameHash(evidence.ArtifactDigest, admission.ModelDigest)
            || evidence.ObservedAtUtc < DateTimeOffset.UtcNow.AddMinutes(-1)
            || evidence.ObservedAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)
            || !doc.RootElement.TryGetProperty("observedCapabilities", out JsonElement caps)
            || caps.ValueKind != JsonValueKind.Array
            || caps.EnumerateArray().Any(static value => value.ValueKind != JsonValueKind.String)
            || !caps.EnumerateArray().Select(static value => value.GetString()!).ToHashSet(StringComparer.Ordinal)
                .SetEquals(evidence.DeclaredCapabilities))
            throw Denied("Fresh model capability declarations do not match the exact admitted health/artifact/source receipt.");
    }
    /// <summary>
    /// This is false when the property is missing, has a non-string kind, or differs in case.
    /// </summary>
    internal static bool StringIs(JsonElement item, string name, string value)
        => item.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String && e.GetString() == value;
    internal static Uri ReviewedEndpoint(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? u) || u.Scheme != "http"
            || !IPAddress.TryParse(u.Host.Trim('[', ']'), out IPAddress? address)
            || !IPAddress.IsLoopback(address)
            || u.UserInfo.Length != 0 || u.Query.Length != 0 || u.Fragment.Length != 0
            || u.Port <= 0 || u.AbsolutePath.Contains('%') || u.AbsolutePath.Contains("..", StringComparison.Ordinal))
            throw Denied("Only an explicit literal-loopback HTTP endpoint without credentials is allowed.");
        // Normalize equivalent root forms before exact comparison/use so a proof
        // for http://host:11434/ and the endpoint http://host:11434 cannot differ.
        return new Uri(u.AbsoluteUri.TrimEnd('/') + "/");
    }
    /// <summary>
    /// Case is ignored so that upper- and lowercase hex spellings of the same digest compare equal.
    /// </summary>
    static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// The exception is only built and returned here, so each caller throws it at its own failure
    /// point.
    /// </summary>
    internal static UnauthorizedAccessException Denied(string reason)
        => new("Inference admission denied: " + reason);
}
