/*
 * Turns deal data into lifecycle decisions: it resolves a UTC expiry from a stated date or the
 * arrival time, tests and labels that expiry against a given now, and decides when a source email
 * may go. It also builds per-email deal keys, ranks deals and drops repeats of the same offer.
 * BuildDealKey and the duplicate check both reduce text through NormalizeForKey, so changing that
 * normalization shifts keys and duplicate matching together. All members are static and share only
 * the fixed spans and the overlap threshold.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.Promotions;

public readonly record struct PromoExpiration(DateTime ExpiresAtUtc, bool Inferred);
public readonly record struct PromoDealState(string Status);
public readonly record struct PromoDealRankInputs(
    bool MatchesInterest,
    double InterestScore,
    DateTime ExpiresAtUtc,
    bool PriorityCategory = false);
public readonly record struct PromoDealIdentity(
    string Merchant,
    string Title,
    string? PromoCode,
    DateTime ExpiresAtUtc,
    DateTime ReceivedAtUtc);

public static class PromoDealLifecycle
{
    public static readonly TimeSpan DefaultValidity = TimeSpan.FromDays(30);
    public static readonly TimeSpan PurgeDelay = TimeSpan.FromDays(10);
    public static readonly TimeSpan IntakeLookback = TimeSpan.FromDays(30);

    /// <summary>
    /// Minimum token-overlap ratio for two titles to count as the same offer.
    /// </summary>
    public const double DuplicateTitleOverlap = 0.6;

    /// <summary>
    /// Resolves an offer's expiry. A stated expiry date counts as valid through that whole local
    /// day, so the offer ends at the following local midnight. Absent or unreadable dates, and dates
    /// not after arrival, fall back to a fixed 30-day validity from arrival.
    /// <paramref name="localZone"/> overrides the host zone for tests.
    /// </summary>
    public static PromoExpiration ResolveExpiration(string? statedExpiresOn, DateTime receivedUtc, TimeZoneInfo? localZone = null)
    {
        var zone = localZone ?? TimeZoneInfo.Local;
        var received = DateTime.SpecifyKind(receivedUtc, DateTimeKind.Utc);

        if (TryParseIsoDate(statedExpiresOn, out var day))
        {
            // Takes the day after the stated date at 00:00 and leaves it Unspecified so
            // ConvertTimeToUtc reads it as time in the chosen zone; a stated day D ends at D+1
            // 00:00 local.
            var next = day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
            // DST spring-forward can make local midnight nonexistent; step to the instant that will exist.
            while (zone.IsInvalidTime(next)) next = next.AddHours(1);
            var expiresAt = TimeZoneInfo.ConvertTimeToUtc(next, zone);
            // A date equal to or behind arrival is model confusion, not a real offer window.
            if (expiresAt > received) return new PromoExpiration(expiresAt, Inferred: false);
        }

        // Also reached when a date parses but lands at or before arrival; the result is arrival
        // plus 30 days, marked Inferred.
        return new PromoExpiration(received + DefaultValidity, Inferred: true);
    }

    /// <summary>ISO calendar day, also tolerating a full timestamp or another invariant-culture date.</summary>
    public static bool TryParseIsoDate(string? value, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmed = value.Trim();
        if (DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;

        // With AssumeUniversal and AdjustToUniversal, a timestamp carrying an offset is converted
        // to UTC before the day is taken. A late-evening time with a negative offset can therefore
        // land on the following UTC day.
        if (DateTime.TryParse(
            trimmed,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
            return true;
        }

        return false;
    }

    /// <summary>Expired once now reaches the expiry; the boundary itself counts as closed.</summary>
    public static bool IsExpired(DateTime expiresAtUtc, DateTime nowUtc) => nowUtc >= expiresAtUtc;

    public static DateTime PurgeAfter(DateTime expiredAtUtc) => expiredAtUtc + PurgeDelay;

    /// <summary>
    /// A source email is trashed only when it is not flagged and every deal extracted from it
    /// has expired. An email with no extracted deals is never trashed here.
    /// </summary>
    public static bool ShouldTrashSourceMessage(IReadOnlyCollection<PromoDealState> dealsInMessage, bool messageIsFlagged)
    {
        if (messageIsFlagged || dealsInMessage.Count == 0) return false;
        // Compares each status ordinally and case-sensitively against exactly "expired"; any other
        // value keeps the email.
        return dealsInMessage.All(d => d.Status == "expired");
    }

    /// <summary>
    /// Stable identity for a coupon rendered once per newsletter they appear in. The key survives
    /// re-sorting and is opaque to the client.
    /// </summary>
    public static string BuildDealKey(Guid accountId, Guid messageId, string title, string? promoCode)
    {
        // Normalizing makes case, punctuation and dash variants of a title or code give the same
        // key. The account and message ids stay in the key, so the same offer in another email
        // gets a different one.
        var basis = NormalizeForKey(title) + "|" + NormalizeForKey(promoCode ?? string.Empty);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // Only the first 12 digest bytes are used, giving 24 hex characters after the two 32-digit
        // ids.
        return $"{accountId:N}:{messageId:N}:{Convert.ToHexString(digest.AsSpan(0, 12))}";
    }

    /// <summary>
    /// Orders deals for the initial render: pinned categories first, then interest match strength,
    /// then soonest-expiring.
    /// </summary>
    public static IReadOnlyList<T> Rank<T>(IEnumerable<T> deals, Func<T, PromoDealRankInputs> select) =>
        deals
            .OrderByDescending(d => select(d).PriorityCategory)
            .ThenByDescending(d => select(d).MatchesInterest)
            .ThenByDescending(d => select(d).InterestScore)
            .ThenBy(d => select(d).ExpiresAtUtc)
            .ToList();

    /// <summary>
    /// Keeps one rendering per offer — the email describing it most recently.
    /// </summary>
    public static IReadOnlyList<T> CollapseDuplicates<T>(
        IEnumerable<T> deals,
        Func<T, PromoDealIdentity> select)
    {
        // Survivors, newest first, with their title tokens computed once so later comparisons
        // reuse them.
        var kept = new List<(T Deal, PromoDealIdentity Identity, HashSet<string> Tokens)>();

        // Sorting newest first means the first deal seen for an offer is the one kept. Later
        // copies are checked against every survivor. OrderByDescending is stable, so equal arrival
        // times keep their input order.
        foreach (var deal in deals.OrderByDescending(d => select(d).ReceivedAtUtc))
        {
            var identity = select(deal);
            var tokens = Tokenize(identity.Title);

            if (kept.Any(k => IsSameOffer(k.Identity, k.Tokens, identity, tokens)))
                continue;

            kept.Add((deal, identity, tokens));
        }

        return kept.Select(k => k.Deal).ToList();
    }

    private static bool IsSameOffer(
        PromoDealIdentity a,
        HashSet<string> aTokens,
        PromoDealIdentity b,
        HashSet<string> bTokens)
    {
        // Merchants compare after normalization, so case or punctuation differences don't separate
        // offers.
        if (!string.Equals(NormalizeForKey(a.Merchant), NormalizeForKey(b.Merchant), StringComparison.Ordinal))
            return false;

        // Expiry must fall on the same UTC calendar day, not the same instant.
        if (DateOnly.FromDateTime(a.ExpiresAtUtc) != DateOnly.FromDateTime(b.ExpiresAtUtc))
            return false;

        // A missing code equals an empty one, and codes compare trimmed and case-insensitively.
        static string Code(PromoDealIdentity i) => i.PromoCode?.Trim() ?? string.Empty;
        if (!string.Equals(Code(a), Code(b), StringComparison.OrdinalIgnoreCase))
            return false;

        // Equal sets match even when both are empty, as with two titles made only of stop words.
        if (aTokens.SetEquals(bTokens)) return true;
        if (aTokens.Count == 0 || bTokens.Count == 0) return false;

        // Jaccard ratio. For example, "Summer sale 20 off shoes" and "Summer sale 20 off boots"
        // share 4 of 6 distinct tokens. That gives 0.67, which passes 0.6.
        var shared = aTokens.Intersect(bTokens).Count();
        var union = aTokens.Count + bTokens.Count - shared;
        return union > 0 && (double)shared / union >= DuplicateTitleOverlap;
    }

    /// <summary>
    /// Drops one-character tokens and the listed stop words. "Up to 50% off" normalizes to "up to
    /// 50 off" and yields {50, off}.
    /// </summary>
    private static HashSet<string> Tokenize(string title) =>
        NormalizeForKey(title)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 1 && t is not ("on" or "of" or "to" or "in" or "at" or "up" or "the" or "and" or "for"))
            .ToHashSet(StringComparer.Ordinal);

    public static string DescribeTimeLeft(DateTime expiresAtUtc, DateTime nowUtc, bool inferred)
    {
        // Each band is a strict less-than, so exactly 24 hours shows "Ends tomorrow". Days round
        // up, so 2.1 days shows "3 days left". From 14 days on, weeks use Math.Round's default
        // banker's rounding: 17.5 days is 2.5 weeks and shows "About 2 weeks left".
        var remaining = expiresAtUtc - nowUtc;
        var label = remaining <= TimeSpan.Zero
            ? "Ended"
            : remaining < TimeSpan.FromHours(24) ? "Ends today"
            : remaining < TimeSpan.FromHours(48) ? "Ends tomorrow"
            : remaining < TimeSpan.FromDays(14) ? $"{(int)Math.Ceiling(remaining.TotalDays)} days left"
            : $"About {(int)Math.Round(remaining.TotalDays / 7.0)} weeks left";

        return inferred ? label + " (end date guessed)" : label;
    }

    private static string NormalizeForKey(string value)
    {
        // The regex then turns hyphens, and every other run of characters outside a-z and 0-9
        // (accented letters included), into a single space.
        var collapsed = value.Replace('–', '-').Replace('—', '-').Trim().ToLowerInvariant();
        return Regex.Replace(collapsed, "[^a-z0-9]+", " ").Trim();
    }
}
