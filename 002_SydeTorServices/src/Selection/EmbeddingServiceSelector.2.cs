using System.Collections.Concurrent;
using SydeTor.Services.Abstractions;
namespace SydeTor.Services.Selection;

/// <summary>
/// Ranks catalog services by cosine similarity between the query and each service's text
/// (name + description + whenToUse + tags) embedded once via <see cref="IServiceEmbedder"/>.
/// Embeds are cached per service text so an Evaluate is one embed call plus N cosine ops, not N embed
/// calls. If embedding fails (no provider, network), falls back to a
/// <see cref="KeywordServiceSelector"/> so the runtime never breaks for want of an embedder.
/// </summary>
public sealed class EmbeddingServiceSelector : IServiceSelector
{
    private readonly IServiceEmbedder _embedder;
    private readonly IServiceSelector _fallback;
    private readonly ConcurrentDictionary<string, float[]> _cache = new();

    public EmbeddingServiceSelector(IServiceEmbedder embedder, IServiceSelector? fallback = null)
    {
        _embedder = embedder;
        _fallback = fallback ?? new KeywordServiceSelector();
    }

    public async Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query, IReadOnlyList<ServiceDefinition> candidates, ServiceKind? kind, int limit, CancellationToken ct = default)
    {
        var pool = candidates
            .Where(c => kind is null || c.Kind == kind)
            .Where(c => c.Enabled)
            .ToList();
        // The fallback gets the unfiltered candidates plus kind, because it applies the kind and
        // Enabled filters itself.
        if (pool.Count == 0 || string.IsNullOrWhiteSpace(query)) return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);

        float[]? queryVec;
        try
        {
            queryVec = await _embedder.EmbedAsync(query, ct).ConfigureAwait(false);
        }
        catch when (!ct.IsCancellationRequested)
        {
            queryVec = null;
        }
        if (queryVec is null) return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);

        var scored = new List<(ServiceDefinition Service, double Score)>();
        foreach (var s in pool)
        {
            var text = $"{s.Name}. {s.Description}. When to use: {s.WhenToUse}. {string.Join(", ", s.Tags)}";
            // Services with identical text share one cached vector. Entries are never evicted for
            // the life of this instance.
            var key = text;
            if (!_cache.TryGetValue(key, out var vec))
            {
                try
                {
                    vec = await _embedder.EmbedAsync(text, ct).ConfigureAwait(false);
                }
                catch when (!ct.IsCancellationRequested)
                {
                    vec = null;
                }
                // A single failed service embedding abandons the whole cosine ranking, so one
                // result never mixes cosine and keyword scores. Vectors cached before the failure
                // are kept.
                if (vec is null) return await _fallback.SelectAsync(query, candidates, kind, limit, ct).ConfigureAwait(false);
                _cache[key] = vec;
            }
            scored.Add((s, Cosine(queryVec, vec)));
        }
        // There is no minimum score. Up to limit services come back even when all similarities are
        // low.
        return scored.OrderByDescending(x => x.Score).Take(limit).Select(x => x.Service).ToList();
    }

    private static double Cosine(float[] a, float[] b)
    {
        // Mismatched or empty vectors score 0 instead of throwing. Example: a=[1,0], b=[1,1] gives
        // 1/(1·√2) ≈ 0.707.
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        var denom = Math.Sqrt(na) * Math.Sqrt(nb);
        return denom == 0 ? 0 : dot / denom;
    }
}
