using System.Text.RegularExpressions;
using SydeTor.Services.Abstractions;
namespace SydeTor.Services.Selection;

/// <summary>
/// Fallback <see cref="IServiceSelector"/> that scores services by keyword overlap with the query
/// (name/tags/description), selecting a small set without needing an embedding model. Used as the
/// default when no embedder is registered, and as the degenerate path when embedding fails — a
/// working tool search is never blocked on an embedding dependency.
/// </summary>
public sealed class KeywordServiceSelector : IServiceSelector
{
    public Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query, IReadOnlyList<ServiceDefinition> candidates, ServiceKind? kind, int limit, CancellationToken ct = default)
    {
        var pool = candidates
            .Where(c => kind is null || c.Kind == kind)
            .Where(c => c.Enabled);
        var terms = Tokens(query);
        // With no usable terms, the most recently updated services are returned.
        if (terms.Count == 0)
            return Task.FromResult<IReadOnlyList<ServiceDefinition>>(
                pool.OrderByDescending(c => c.UpdatedUtc).Take(limit).ToList());

        var ranked = pool
            .Select(c => new { Service = c, Hits = Score(c, terms) })
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .ThenByDescending(x => x.Service.UpdatedUtc)
            .Take(limit)
            .Select(x => x.Service)
            .ToList();

        // If nothing scored, fall back to recency so a brand-new service with an empty description
        // is still discoverable rather than returning zero.
        return Task.FromResult(ranked.Count == 0
            ? (IReadOnlyList<ServiceDefinition>)pool.OrderByDescending(c => c.UpdatedUtc).Take(limit).ToList()
            : ranked);
    }

    private static int Score(ServiceDefinition s, HashSet<string> terms)
    {
        // The score is the number of distinct query terms found anywhere in the service text. A
        // term counts once however often it appears.
        var haystack = Tokens($"{s.Name} {s.Name} {s.Description} {s.WhenToUse} {string.Join(' ', s.Tags)}");
        return terms.Count(t => haystack.Contains(t));
    }

    private static HashSet<string> Tokens(string text)
        => Regex.Split(text.ToLowerInvariant(), @"[^a-z0-9]+").Where(t => t.Length > 2).ToHashSet();
}
