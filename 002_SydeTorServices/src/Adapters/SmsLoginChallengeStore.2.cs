using System.Collections.Concurrent;
using SydeTor.Services.Abstractions;
using System.Text.RegularExpressions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Process-wide even when driver services are transiently rebuilt. It retains no code, phone
/// number or address, only the start time per key. Pending entries are bounded by time,
/// not batch size.
/// </summary>
public sealed class SmsLoginChallengeStore
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new(StringComparer.Ordinal);

    public void Record(string key, DateTimeOffset startedAt) => _pending[key] = startedAt;

    public bool TryGet(string key, DateTimeOffset now, out DateTimeOffset startedAt)
    {
        // An entry is valid for under 5 minutes and never when its start lies in the future; any
        // invalid entry is removed.
        if (_pending.TryGetValue(key, out startedAt) && startedAt <= now && now - startedAt < TimeSpan.FromMinutes(5))
            return true;
        _pending.TryRemove(key, out _);
        return false;
    }

    /// <summary>
    /// Removes the entry only if it still has this start time, so a newer Record for the same key
    /// is not consumed.
    /// </summary>
    public bool Consume(string key, DateTimeOffset startedAt) => ((ICollection<KeyValuePair<string, DateTimeOffset>>)_pending)
        .Remove(new(key, startedAt));

    /// <summary>
    /// A short message has no reliable sender or subject. This only accepts a code when the
    /// message contains the site's complete registrable label as a standalone sequence.
    /// It never scans arbitrary text for a likely brand or provider name.
    /// </summary>
    public static string? MatchCode(string body, string siteHost)
    {
        var labels = siteHost.ToLowerInvariant().Split('.');
        // Keeps two trailing labels for forms like "example.co.uk", otherwise one;
        // "login.example.co.uk" yields "example".
        var keep = labels.Length >= 3 && labels[^1].Length == 2 && new[] { "co", "ac", "com", "net", "org", "edu", "gov" }.Contains(labels[^2]) ? 2 : 1;
        // Labels shorter than 4 characters are refused as too likely to occur by chance.
        if (labels.Length <= keep || labels[^(keep + 1)].Length < 4) return null;
        var label = labels[^(keep + 1)];
        // Lets punctuation or spaces separate the label's letters, so "E-xample" matches, but
        // letters or digits may not touch it on either side.
        if (!new[] { label }.Any(label => Regex.IsMatch(body, @"(?<![a-zA-Z0-9])" + string.Join(@"[\s\p{P}]*", Regex.Replace(label, "[^a-z0-9]", "").Select(c => Regex.Escape(c.ToString()))) + @"(?![a-zA-Z0-9])", RegexOptions.IgnoreCase))) return null;
        return LoginVerificationCodeMatcher.MatchShortMessageCode(body);
    }
}
