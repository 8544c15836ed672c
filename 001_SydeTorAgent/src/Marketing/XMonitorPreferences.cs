/*
 * Validates a monitor configuration and turns its topics, account handles and raw searches into
 * search strings, plus a cron schedule for the chosen interval. TryGetQueries checks the interval,
 * then the total count, then each entry, and returns false with a user-facing message at the first
 * failure.
 */
namespace SydeTor.Agent.Marketing;

/// <summary>Plain-language X monitor choices mapped to an authenticated, read-only search expression.</summary>
public sealed record XMonitorPreferences
{
    public IReadOnlyList<string> Topics { get; init; } = [];
    public IReadOnlyList<string> Accounts { get; init; } = [];
    public IReadOnlyList<string> Queries { get; init; } = [];
    public int IntervalHours { get; init; } = 1;

    public static IReadOnlyList<int> SupportedIntervals { get; } = [1, 2, 3, 4, 6, 8, 12, 24];

    public string CronExpression => IntervalHours is 24
        ? "0 0 * * *"
        : IntervalHours is 1
            ? "0 * * * *"
            : $"0 */{IntervalHours} * * *";

    public bool TryGetQueries(out IReadOnlyList<string> queries, out string? error)
    {
        queries = [];
        error = null;
        if (!SupportedIntervals.Contains(IntervalHours))
        {
            error = "Choose a supported monitoring interval.";
            return false;
        }

        // Null lists are rejected before the loops enumerate them, and duplicates still count
        // toward the cap of three.
        if (Topics is null || Accounts is null || Queries is null || Topics.Count + Accounts.Count + Queries.Count > 3)
        {
            error = "Choose up to three topics, accounts, or searches in total.";
            return false;
        }

        var parsed = new List<string>();
        foreach (var topic in Topics)
        {
            // The 198-character limit leaves room for the two quotes added below, keeping the
            // quoted topic within 200 characters.
            if (!IsValidQuery(topic) || topic.Trim().Length > 198 || topic.Contains('"'))
            {
                error = "Topics must be nonempty text without quotation marks (up to 198 characters). Use a search query for operators.";
                return false;
            }
            parsed.Add($"\"{topic.Trim()}\"");
        }
        foreach (var account in Accounts)
        {
            // A leading @ is stripped, so "@name" and "name" both become "from:name".
            var handle = account?.Trim().TrimStart('@');
            if (!SocialProspectingPlan.ValidHandle(handle ?? string.Empty))
            {
                error = "Enter valid X account handles to watch.";
                return false;
            }
            parsed.Add("from:" + handle);
        }
        foreach (var query in Queries)
        {
            if (!IsValidQuery(query))
            {
                error = "Each search must contain 1–200 characters with no line breaks or control characters.";
                return false;
            }
            parsed.Add(query.Trim());
        }

        // Reached only when all three lists are empty.
        if (parsed.Count == 0)
        {
            error = "Choose at least one topic, account, or search to monitor.";
            return false;
        }

        // Ordinal comparison is case-sensitive, so "AI" and "ai" both survive, and
        // first-occurrence order is kept.
        queries = parsed.Distinct(StringComparer.Ordinal).ToArray();
        return true;
    }

    /// <summary>
    /// Length is counted before trimming, and line breaks fail the control-character check.
    /// </summary>
    public static bool IsValidQuery(string query) =>
        !string.IsNullOrWhiteSpace(query) && query.Length <= 200 && !query.Any(char.IsControl);
}
