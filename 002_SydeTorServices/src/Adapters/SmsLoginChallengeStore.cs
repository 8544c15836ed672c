using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Remembers each login verification challenge until its account is proven. This
/// deliberately stores no SMS body, phone number, cookie, or token; the provider API
/// remains the source of truth, and the validation round-trip removes stale challenges.
/// </summary>
public sealed class SmsLoginChallengeStore
{
    /// <summary>
    /// One slot per key, so Record overwrites an earlier challenge under the same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new();

    public void Record(string key, DateTimeOffset startedAt) => _pending[key] = startedAt;

    public bool TryGet(string key, DateTimeOffset now, out DateTimeOffset startedAt)
    {
        // A challenge is valid only from startedAt up to five minutes later. A start time in the
        // future also fails.
        if (_pending.TryGetValue(key, out startedAt) && startedAt <= now && now - startedAt < TimeSpan.FromMinutes(5))
        {
            return true;
        }
        // Any miss removes the entry, so expired or future-dated challenges are cleared when read.
        _pending.TryRemove(key, out _);
        return false;
    }

    /// <summary>Removes one exact challenge. A newer login at the same site keeps its slot.</summary>
    public bool Consume(string key, DateTimeOffset startedAt)
        => ((ICollection<KeyValuePair<string, DateTimeOffset>>)_pending).Remove(
            new KeyValuePair<string, DateTimeOffset>(key, startedAt));

    /// <summary>Rejects another site's message even when its code-labelled line is generic.</summary>
    public static string? MatchCode(string body, string siteHost)
    {
        // The generic short-message matcher is too broad for unstructured handoff mail,
        // where an invoice number can look like a login code, so the site's own name
        // must appear in the message before a code is taken from it.
        var labels = siteHost.ToLowerInvariant().Split('.');
        // A two-letter last label preceded by co, ac, com, net, org, edu or gov counts as a
        // two-label suffix. "shop.example.co.uk" gives suffix 2, and "example.com" gives suffix 1.
        var suffixLabels = labels.Length >= 3 && labels[^1].Length == 2 && new[] { "co", "ac", "com", "net", "org", "edu", "gov" }.Contains(labels[^2])
            ? 2
            : 1;
        // Without a label before the suffix, or when that label is under four characters (as in
        // "abc.com"), no code is taken.
        if (labels.Length <= suffixLabels || labels[^(suffixLabels + 1)].Length < 4) return null;
        // Non-alphanumerics are stripped from the label, and whitespace or punctuation may sit
        // between its letters. "Ex-ample" matches "example", but "examples" does not.
        var siteSighting = new[] { labels[^(suffixLabels + 1)] }.Any(label => System.Text.RegularExpressions.Regex.IsMatch(
            body,
            @"(?<![a-zA-Z0-9])" + string.Join(@"[\s\p{P}]*",
                System.Text.RegularExpressions.Regex.Replace(label, "[^a-z0-9]", "").Select(c => System.Text.RegularExpressions.Regex.Escape(c.ToString()))) + @"(?![a-zA-Z0-9])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        return siteSighting ? LoginVerificationCodeMatcher.MatchShortMessageCode(body) : null;
    }
}
