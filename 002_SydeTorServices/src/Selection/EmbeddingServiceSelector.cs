/*
 * Ranks enabled services by cosine similarity between an embedding of the query and an embedding
 * of each service's text, and hands the whole request to another selector when embeddings can't be
 * used. Candidate vectors sit in a concurrent dictionary shared across calls, keyed by the
 * embedder's normalized identity, the vector length and a hash of the text. The identity is read
 * again around each embed call, and any change sends the request to the fallback so that vectors
 * from different embedders are never compared. The fallback defaults to KeywordServiceSelector.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Selection;

public sealed class EmbeddingServiceSelector : IServiceSelector
{
    private readonly IServiceEmbedder _embedder;
    private readonly IServiceSelector _fallback;
    /// <summary>
    /// Keys carry the identity and dimension, so vectors from another embedder identity or size are
    /// not mixed in.
    /// </summary>
    private readonly ConcurrentDictionary<string, float[]> _cache = new();
    private const int CacheCapacity = 512;

    public EmbeddingServiceSelector(IServiceEmbedder embedder, IServiceSelector? fallback = null)
    {
        _embedder = embedder;
        _fallback = fallback ?? new KeywordServiceSelector();
    }

    public async Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query,
        IReadOnlyList<ServiceDefinition> candidates,
        ServiceKind? kind,
        int limit,
        CancellationToken ct = default)
    {
        var pool = (kind is null ? candidates : candidates.Where(c => c.Kind == kind))
            .Where(c => c.Enabled)
            .ToList();
        // The fallback gets the unfiltered candidates, kind and limit, so it applies its own
        // filtering.
        if (pool.Count == 0 || string.IsNullOrWhiteSpace(query))
            return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);
        // This is captured before the query embed, so an identity change during that call is
        // caught below.
        var identityBeforeQuery = NormalizeIdentity(_embedder.CacheIdentity);

        float[]? queryVec;
        // Any exception is turned into null and a fallback while the token is not cancelled; after
        // cancellation the exception propagates.
        try
        {
            queryVec = await _embedder.EmbedAsync(query, ct).ConfigureAwait(false);
        }
        catch when (!ct.IsCancellationRequested)
        {
            queryVec = null;
        }
        if (queryVec is null)
            return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);
        var identity = NormalizeIdentity(_embedder.CacheIdentity);
        if (!string.Equals(identityBeforeQuery, identity, StringComparison.Ordinal))
            return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);

        var scored = new List<(ServiceDefinition Service, double Score)>();
        foreach (var s in pool)
        {
            var text = $"{s.Name}. {s.Description}. When to use: {s.WhenToUse}. {string.Join(", ", s.Tags)}";
            // A blank identity normalizes to null, which disables caching, so every candidate is
            // embedded on every call.
            var key = identity is null ? null : BuildCacheKey(identity, queryVec.Length, text);
            float[]? vec = null;
            // A cached vector whose length differs from the query's counts as a miss and its entry
            // is removed.
            if (key is null || !_cache.TryGetValue(key, out vec)
                || vec.Length != queryVec.Length)
            {
                if (key is not null)
                    _cache.TryRemove(key, out _);
                // The identity is checked again before each candidate embed, because it can change
                // between candidates.
                var refreshedIdentity = NormalizeIdentity(_embedder.CacheIdentity);
                if (!string.Equals(identity, refreshedIdentity, StringComparison.Ordinal))
                    return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);
                try { vec = await _embedder.EmbedAsync(text, ct).ConfigureAwait(false); }
                catch when (!ct.IsCancellationRequested) { vec = null; }
                var identityAfterCandidate = NormalizeIdentity(_embedder.CacheIdentity);
                // One failed, wrong-length or identity-changing candidate drops all partial scores
                // and defers the whole request to the fallback.
                if (vec is null || vec.Length != queryVec.Length
                    || !string.Equals(identity, identityAfterCandidate, StringComparison.Ordinal))
                {
                    return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);
                }
                if (key is not null)
                {
                    // Removes one key before adding so the cache stays near CacheCapacity entries.
                    // Dictionary order is unspecified, so which key goes is too.
                    if (_cache.Count >= CacheCapacity)
                    {
                        var evict = _cache.Keys.FirstOrDefault();
                        if (evict is not null) _cache.TryRemove(evict, out _);
                    }
                    _cache[key] = vec;
                }
            }
            scored.Add((s, Cosine(queryVec, vec)));
        }
        // OrderByDescending is stable, so equal scores keep pool order, and a limit of zero or
        // less yields an empty list.
        return scored.OrderByDescending(x => x.Score).Take(limit).Select(x => x.Service).ToList();
    }

    /// <summary>
    /// Returns 0 for empty or mismatched lengths and for a zero-magnitude vector; for example,
    /// a=[1,0] and b=[1,1] give dot 1, na 1, nb 2, so 1/√2 ≈ 0.707.
    /// </summary>
    private static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i];
        }
        var den = Math.Sqrt(na) * Math.Sqrt(nb);
        return den == 0 ? 0 : dot / den;
    }

    /// <summary>
    /// Trims and upper-cases, so " abc " and "ABC" share cache entries; a blank identity becomes
    /// null.
    /// </summary>
    private static string? NormalizeIdentity(string? identity)
        => string.IsNullOrWhiteSpace(identity) ? null : identity.Trim().ToUpperInvariant();

    /// <summary>
    /// Produces "{identity}:{dimension}:{64 hex digits}", so keys stay short whatever the text
    /// length.
    /// </summary>
    private static string BuildCacheKey(string identity, int dimension, string text)
    {
        var textHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        return $"{identity}:{dimension}:{textHash}";
    }
}
