namespace SydeTor.Abstractions.LlmRouting;

/// <summary>The embedding model a vector space was built with.</summary>
public sealed record EmbeddingModelIdentity(string Provider, string Model, int Dimension)
{
    /// <summary>
    /// A runtime-reported digest as 64 lower-case hex characters, with an optional "sha256:"
    /// prefix removed; null when the value is missing or not a SHA-256 digest.
    /// </summary>
    public static string? NormalizeDigest(string? digest)
    {
        var value = digest?.Trim() ?? "";
        if (value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) value = value[7..];
        return value.Length == 64 && value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;
    }
}

/// <summary>Reads the embedding model the installed vector space is pinned to.</summary>
public interface IEmbeddingModelPin
{
    Task<EmbeddingModelIdentity> GetAsync(CancellationToken ct = default);
}
