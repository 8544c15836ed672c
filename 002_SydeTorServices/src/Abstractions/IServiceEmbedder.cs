namespace SydeTor.Services.Abstractions;

/// <summary>
/// Converts service metadata into a semantic embedding. Kept behind an interface so the host
/// can attach a local model now and a stronger remote model later without changing the
/// catalog's persistence or ranking contracts.
/// </summary>
public interface IServiceEmbedder
{
    /// <summary>
    /// The signature allows a null result, so callers must handle receiving no embedding.
    /// </summary>
    Task<float[]?> EmbedAsync(string text, CancellationToken ct = default);
    /// <summary>Versions the identity and full sent request, not only the endpoint label.</summary>
    string? CacheIdentity => null;
}
