/*
 * Ranks enabled services by how many distinct query words appear in their text, with newer
 * UpdatedUtc breaking ties. Newest-first order is used instead when the query yields no words or
 * nothing matches, and the result comes back as an already completed task.
 */
using System.Text.RegularExpressions;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Selection;

public sealed class KeywordServiceSelector : IServiceSelector
{
    public Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query,
        IReadOnlyList<ServiceDefinition> candidates,
        ServiceKind? kind,
        int limit,
        CancellationToken ct = default)
    {
        var pool = (kind is null ? candidates : candidates.Where(c => c.Kind == kind))
            .Where(c => c.Enabled);
        var terms = Tokens(query);
        IReadOnlyList<ServiceDefinition> result;
        if (terms.Count == 0)
        {
            result = pool.OrderByDescending(c => c.UpdatedUtc).Take(limit).ToList();
        }
        else
        {
            result = pool
                .Select(c => (c, Score(c, terms)))
                .Where(x => x.Item2 > 0)
                .OrderByDescending(x => x.Item2)
                .ThenByDescending(x => x.c.UpdatedUtc)
                .Take(limit)
                .Select(x => x.c)
                .ToList();
            // When no service shares a term, recency order is returned rather than an empty list.
            if (result.Count == 0)
                result = pool.OrderByDescending(c => c.UpdatedUtc).Take(limit).ToList();
        }

        return Task.FromResult(result);
    }

    private static int Score(ServiceDefinition s, HashSet<string> terms)
    {
        var haystack = Tokens($"{s.Name} {s.Name} {s.Description} {s.WhenToUse} {string.Join(' ', s.Tags)}");
        // Counts each distinct query term once, so the score ranges from 0 to terms.Count.
        return terms.Count(haystack.Contains);
    }

    /// <summary>
    /// Lower-cases, splits on anything but ASCII letters and digits, and drops tokens of two
    /// characters or fewer, so "Send an SMS!" gives {"send","sms"}.
    /// </summary>
    private static HashSet<string> Tokens(string text) =>
        Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(t => t.Length > 2)
            .ToHashSet();
}
