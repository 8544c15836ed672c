namespace SydeTor.Agent.Communication;

/// <summary>
/// What an agent carried out toward a goal in one UTC day: the owner-facing progress record.
/// The next report of the same day replaces it whole. <see cref="Metrics"/> holds numbers the agent measured in this attempt;
/// an absent metric was not measured, never zero.
/// </summary>
public sealed record GoalReport(
    string Id,
    Guid GoalId,
    int Attempt,
    long Sequence,
    DateTimeOffset RecordedUtc,
    DateOnly Day,
    string Headline,
    string Achieved,
    IReadOnlyDictionary<string, string> Metrics,
    IReadOnlyList<GoalHeldItem> Held,
    IReadOnlyList<string> NextActions,
    IReadOnlyList<string> ResultIds,
    string Source,
    string? Evidence = null)
{
    /// <summary>The revision of this report; starts at 1.</summary>
    public long Revision { get; init; } = 1;
}

/// <summary>One page of the owner's progress reports for a goal.</summary>
public sealed record GoalReportPage(IReadOnlyList<GoalReport> Reports, int Total, int Offset, bool HasMore);

/// <summary>Validates progress report input.</summary>
public static class GoalReports
{
    /// <summary>Longest accepted headline, in characters.</summary>
    public const int MaximumHeadlineCharacters = 200;

    /// <summary>Longest accepted achieved account, in characters.</summary>
    public const int MaximumAchievedCharacters = 4000;

    /// <summary>Most metrics one report can carry.</summary>
    public const int MaximumMetrics = 20;

    /// <summary>Longest accepted metric name, in characters.</summary>
    public const int MaximumMetricNameCharacters = 40;

    /// <summary>Longest accepted metric value, in characters.</summary>
    public const int MaximumMetricValueCharacters = 100;

    /// <summary>Most held items one report can carry.</summary>
    public const int MaximumHeldItems = 20;

    /// <summary>Longest accepted held request, in characters.</summary>
    public const int MaximumHeldRequestCharacters = 300;

    /// <summary>Longest accepted reason an owner's request could not be carried out, in characters.</summary>
    public const int MaximumHeldReasonCharacters = 600;

    /// <summary>Longest accepted condition that would unblock it, in characters.</summary>
    public const int MaximumHeldUnblockCharacters = 300;

    /// <summary>Most next actions one report can carry.</summary>
    public const int MaximumNextActions = 20;

    /// <summary>Longest accepted next action, in characters.</summary>
    public const int MaximumNextActionCharacters = 300;

    /// <summary>Most result references one report can reference.</summary>
    public const int MaximumResultIds = 200;

    /// <summary>Longest accepted result reference, in characters.</summary>
    public const int MaximumResultIdCharacters = 200;

    /// <summary>Longest accepted evidence reference (a receipt path or id), in characters.</summary>
    public const int MaximumEvidenceCharacters = 500;

    /// <summary>The guidance a goal's workers are told in their system prompt.</summary>
    public const string WorkerGuidance = "Before you end any turn, make sure today's UTC day has an owner report that "
        + "reflects everything that has happened so far: record it with goal_reports.record (omit day and the host "
        + "fills in today; give day only to back-fill an earlier day) and update it as the day goes on rather than "
        + "waiting for the day to end. Give a headline, exactly what was achieved toward the goal in plain prose "
        + "with links (achieved), the ids of the results you recorded that day (resultIds), everything the owner "
        + "asked for that you held or could not do under held with the reason and what would unblock it, and the "
        + "next concrete actions. Metrics are numbers you measured in this attempt with a tool receipt (stars, "
        + "downloads, replies received); omit any metric you did not measure, never estimate or carry a number "
        + "forward. A day's new record replaces its earlier one whole, so if today already has a report "
        + "(goal_reports.list) resend everything that still stands, held items included. The owner reads this report "
        + "and the results ledger; tool receipts are not a report. When you decide not to carry out, or cannot carry "
        + "out, something the owner asked for, say so in your inbox reply at once with the reason, and list it under "
        + "held in today's report. Never report work that did not happen.";

    /// <summary>Validates and normalizes a report draft.</summary>
    /// <param name="draft">The draft to check.</param>
    /// <returns>The same draft with trimmed values and distinct result ids.</returns>
    public static GoalReportDraft Validate(GoalReportDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.Day == default)
        {
            throw new ArgumentException("day is required (yyyy-MM-dd).");
        }

        var metrics = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in draft.Metrics ?? new Dictionary<string, string>())
        {
            var clean = Clean(name, MaximumMetricNameCharacters, "metric name", required: true)!;
            if (clean.Contains('\n'))
            {
                throw new ArgumentException("metric name must be a single line.");
            }
            metrics[clean] = Clean(value, MaximumMetricValueCharacters, "metric " + clean, required: true)!;
        }
        if (metrics.Count > MaximumMetrics)
        {
            throw new ArgumentException("At most " + MaximumMetrics + " metrics.");
        }

        var held = (draft.Held ?? [])
            .Select(item => new GoalHeldItem(
                Clean(item?.Request, MaximumHeldRequestCharacters, "held request", required: true)!,
                Clean(item?.Reason, MaximumHeldReasonCharacters, "held reason", required: true)!)
            {
                Unblock = Clean(item?.Unblock, MaximumHeldUnblockCharacters, "held unblock"),
            })
            .ToArray();
        if (held.Length > MaximumHeldItems)
        {
            throw new ArgumentException("At most " + MaximumHeldItems + " held items.");
        }

        var nextActions = (draft.NextActions ?? [])
            .Select(action => Clean(action, MaximumNextActionCharacters, "next action", required: true)!)
            .ToArray();
        if (nextActions.Length > MaximumNextActions)
        {
            throw new ArgumentException("At most " + MaximumNextActions + " next actions.");
        }

        var resultIds = (draft.ResultIds ?? [])
            .Select(id => Clean(id, MaximumResultIdCharacters, "result id", required: true)!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (resultIds.Length > MaximumResultIds)
        {
            throw new ArgumentException("At most " + MaximumResultIds + " result ids.");
        }

        return draft with
        {
            Headline = Clean(draft.Headline, MaximumHeadlineCharacters, "headline", required: true),
            Achieved = Clean(draft.Achieved, MaximumAchievedCharacters, "achieved"),
            Metrics = metrics,
            Held = held,
            NextActions = nextActions,
            ResultIds = resultIds,
            Evidence = Clean(draft.Evidence, MaximumEvidenceCharacters, "evidence"),
        };
    }

    /// <summary>
    /// Trims a value and each of its lines, removes carriage returns, turns tabs into spaces, rejects other control
    /// characters, and checks its length. An absent value is allowed unless <paramref name="required"/> is true.
    /// </summary>
    private static string? Clean(string? value, int maximum, string name, bool required = false)
    {
        var cleaned = value?.Trim();
        if (string.IsNullOrEmpty(cleaned))
        {
            if (required)
            {
                throw new ArgumentException(name + " is required.");
            }
            return null;
        }
        if (cleaned.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
        {
            throw new ArgumentException(name + " contains control characters.");
        }
        cleaned = string.Join('\n', cleaned.Split('\n').Select(line => line.Replace("\r", String.Empty).Replace("\t", " ").Trim()));
        if (cleaned.Length > maximum)
        {
            throw new ArgumentException(name + " is longer than " + maximum + " characters.");
        }
        return cleaned;
    }
}
