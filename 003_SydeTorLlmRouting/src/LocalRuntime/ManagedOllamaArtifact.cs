using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// A durable ownership receipt for every artifact SydeTor admits or
/// installs. We bind the normalized endpoint, model name,
/// admission/install transaction identifier, and local storage digest
/// instead of claiming sole ownership of the entire endpoint.
/// </summary>
public sealed record ManagedOllamaArtifact(
    string Endpoint, string Model, Guid OperationId,
    string AdmittedDigest, string InstalledDigest, ManagedOllamaState State)
{
    public bool Matches(string endpoint, string model)
        => EndpointKey(Endpoint) == EndpointKey(endpoint)
           && ModelKey(Model) == ModelKey(model);

    public bool MatchesInstalled(
        string endpoint, OllamaInstalledModel installed)
        => Matches(endpoint, installed.Name)
           && SameDigest(InstalledDigest, installed.Digest);

    /// <summary>
    /// Models without a record are allowed. Otherwise only the first matching record counts: an
    /// interrupted install (a record still Pulling) blocks the model, and the digest must equal the admitted digest, not the
    /// installed one.
    /// </summary>
    public static bool Allows(
        IReadOnlyList<ManagedOllamaArtifact> records,
        string endpoint,
        OllamaInstalledModel installed)
    {
        var matches = records.FirstOrDefault(row => row.Matches(endpoint, installed.Name));
        return matches is null
               || (matches.State != ManagedOllamaState.Pulling
                   && SameDigest(matches.AdmittedDigest, installed.Digest));
    }

    /// <summary>
    /// Digests that fail normalization never match, not even each other.
    /// </summary>
    public static bool SameDigest(string left, string right)
    {
        var canonical = EmbeddingModelIdentity.NormalizeDigest(left);
        return canonical is not null && canonical == EmbeddingModelIdentity.NormalizeDigest(right);
    }

    public static string ModelKey(string model)
    {
        var comparable = model.Trim().ToLowerInvariant();
        if (comparable.StartsWith("registry.ollama.ai/", StringComparison.Ordinal))
        {
            comparable = comparable["registry.ollama.ai/".Length..];
        }
        if (comparable.StartsWith("library/", StringComparison.Ordinal))
        {
            comparable = comparable["library/".Length..];
        }

        // ":latest" is added only when no ':' follows the last '/'. So "localhost:5000/phi"
        // becomes "localhost:5000/phi:latest", while "library/llama3:8b" becomes "llama3:8b".
        return comparable.LastIndexOf(':') > comparable.LastIndexOf('/')
            ? comparable
            : comparable + ":latest";
    }

    /// <summary>
    /// A single trailing slash is forced, so endpoints that differ only in trailing slashes compare
    /// equal. A relative or malformed endpoint throws.
    /// </summary>
    public static string EndpointKey(string endpoint)
        => new Uri(endpoint.TrimEnd('/') + "/").AbsoluteUri;
}
