/*
 * Resolves an embedding placement for one endpoint and model, tied to an artifact digest; both the
 * digest and the result may be null.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface IOllamaEmbeddingPlacementPolicy
{
    /// <summary>
    /// Resolve the placement for one model's exact artifact digest.
    /// Implementations must keep the answer stable while that digest and
    /// runtime snapshot remain unchanged.
    /// </summary>
    Task<OllamaEmbeddingPlacement?> ResolveAsync(
        string endpoint,
        string model,
        string? artifactDigest,
        CancellationToken ct = default);
}
