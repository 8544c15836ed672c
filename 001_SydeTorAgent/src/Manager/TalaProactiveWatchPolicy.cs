/*
 * Chooses and words proactive check-in messages without calling a model. The Select methods turn a
 * briefing snapshot into TalaProactiveAlert records, BuildSignature gives each alert a Kind:Key
 * identity, and FormatBatchCheckIn renders one or several alerts as a single chat message.
 * Separate formatters write texts for matched message watches and scheduled runs, and they share
 * the private CollapseWhitespace and Truncate helpers.
 */
namespace SydeTor.Agent.Manager;

/// <summary>
/// Two alerts of the same Kind with equal Key give identical signatures. SuggestedAction is
/// optional and is rendered as a Next line only when it is not blank.
/// </summary>
public sealed record TalaProactiveAlert(
    TalaProactiveAlertKind Kind,
    string Key,
    string Title,
    string Detail,
    string? SuggestedAction = null);

/// <summary>
/// Deterministic selection for Tala proactive check-ins — no LLM required for the core loop.
/// </summary>
public static class TalaProactiveWatchPolicy
{
    /// <summary>
    /// Upper bound on bullets in a multi-alert check-in; FormatBatchCheckIn drops everything past
    /// the fifth.
    /// </summary>
    public const int MaxAlertsPerBatch = 5;
    public const int MaxStoredAlertSignatures = 200;
    public static readonly TimeSpan DefaultCalendarLookahead = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan DefaultMinimumSweepInterval = TimeSpan.FromSeconds(60);

    public static string BuildSignature(TalaProactiveAlert alert)
        => $"{alert.Kind}:{alert.Key}";

    /// <summary>
    /// Only agents whose HealthSeverity equals Problem, Attention or Error, ignoring case, produce
    /// an alert. The key embeds the raw severity and headline, so Problem and problem for one slug
    /// give different keys, and a new headline gives a new signature.
    /// </summary>
    public static IReadOnlyList<TalaProactiveAlert> SelectAgentAlerts(AgentManagerBriefingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var alerts = new List<TalaProactiveAlert>();
        foreach (var agent in snapshot.Agents)
        {
            var severity = agent.HealthSeverity;
            if (!string.Equals(severity, "Problem", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(severity, "Attention", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: headline "Stalled" with explanation " Token expired " yields the detail
            // "Stalled — Token expired". Without an explanation, the detail repeats the headline.
            var headline = string.IsNullOrWhiteSpace(agent.HealthHeadline) ? "Needs attention" : agent.HealthHeadline.Trim();
            var detail = string.IsNullOrWhiteSpace(agent.HealthExplanation)
                ? headline
                : $"{headline} — {agent.HealthExplanation.Trim()}";

            alerts.Add(new TalaProactiveAlert(
                TalaProactiveAlertKind.AgentAttention,
                $"{agent.Slug}:{agent.HealthSeverity}:{headline}",
                $"{agent.DisplayName} needs attention",
                detail,
                agent.SuggestedFix));
        }

        return alerts;
    }

    public static IReadOnlyList<TalaProactiveAlert> SelectPendingDecisionAlerts(
        AgentManagerBriefingSnapshot snapshot,
        DateTimeOffset? createdAfterUtc = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var alerts = new List<TalaProactiveAlert>();
        foreach (var decision in snapshot.PendingDecisions)
        {
            // With no cutoff, every pending decision is returned. With a cutoff, a decision
            // created exactly at that time is kept and only strictly earlier ones are skipped.
            if (createdAfterUtc is { } after && decision.CreatedAtUtc < after)
            {
                continue;
            }

            alerts.Add(new TalaProactiveAlert(
                TalaProactiveAlertKind.PendingDecision,
                decision.TaskId,
                "Decision waiting: " + decision.Title,
                $"From {decision.SourceAgent}.",
                "Reply here to approve, revise, or dismiss."));
        }

        return alerts;
    }

    public static string FormatBatchCheckIn(IReadOnlyList<TalaProactiveAlert> alerts)
    {
        // Empty input yields an empty string rather than a header with no items.
        if (alerts.Count == 0)
        {
            return string.Empty;
        }

        if (alerts.Count == 1)
        {
            var one = alerts[0];
            var lines = new System.Text.StringBuilder();
            lines.Append("**Heads-up:** ").Append(one.Title);
            if (!string.IsNullOrWhiteSpace(one.Detail))
            {
                lines.Append('\n').Append(one.Detail.Trim());
            }

            if (!string.IsNullOrWhiteSpace(one.SuggestedAction))
            {
                lines.Append("\nNext: ").Append(one.SuggestedAction!.Trim());
            }

            return lines.ToString();
        }

        var body = new System.Text.StringBuilder();
        body.Append("**Quick check-in — a few things to know:**");
        // Seven alerts render as five bullets, and the header carries no count, so the remaining
        // two go unmentioned.
        foreach (var alert in alerts.Take(MaxAlertsPerBatch))
        {
            body.Append("\n- **").Append(alert.Title).Append("**");
            if (!string.IsNullOrWhiteSpace(alert.Detail))
            {
                body.Append(": ").Append(alert.Detail.Trim());
            }

            if (!string.IsNullOrWhiteSpace(alert.SuggestedAction))
            {
                body.Append(" Next: ").Append(alert.SuggestedAction!.Trim());
            }
        }

        return body.ToString();
    }

    public static string FormatMessageWatchCheckIn(
        string watchDescription,
        string senderDisplay,
        string subject,
        string preview,
        bool isOneShot,
        string? notificationText = null)
    {
        // Line breaks and tabs become single spaces so that the header stays on one line.
        var sender = string.IsNullOrWhiteSpace(senderDisplay) ? "New message" : CollapseWhitespace(senderDisplay);
        var subj = string.IsNullOrWhiteSpace(subject) ? "(no subject)" : CollapseWhitespace(subject);
        var body = new System.Text.StringBuilder();
        body.Append("**Message arrived:** ").Append(sender).Append(" — ").Append(subj);
        if (!string.IsNullOrWhiteSpace(notificationText))
        {
            var shown = CollapseWhitespace(notificationText!);
            body.Append('\n').Append(shown);
        }

        // A preview longer than 180 characters becomes its first 179 characters plus an ellipsis.
        var details = string.IsNullOrWhiteSpace(preview) ? string.Empty :
            $"\n{Truncate(CollapseWhitespace(preview), 180)}";

        var suffix = string.IsNullOrWhiteSpace(watchDescription)
            ? string.Empty
            : $" ({CollapseWhitespace(watchDescription)})";

        var ending = isOneShot
            ? $"Watch matched{suffix} and is now complete. Reply here if you want me to draft a reply or keep watching."
            : $"Watch matched{suffix} — I'll keep watching for future messages. Reply here if you want me to act on it or stop watching.";

        body.Append(details);
        body.Append('\n').Append(ending);
        return body.ToString();
    }

    public static string FormatScheduledTaskCheckIn(
        string taskName,
        bool success,
        string? output,
        string? error)
    {
        var name = string.IsNullOrWhiteSpace(taskName) ? "Scheduled check" : CollapseWhitespace(taskName);
        var body = new System.Text.StringBuilder();
        if (success)
        {
            body.Append("**Scheduled check finished:** ").Append(name);
            var text = output?.Trim();
            // Output is trimmed but not collapsed, so its line breaks survive. The literal text
            // "Task completed with no output" is treated as empty.
            var line = string.IsNullOrWhiteSpace(text) || string.Equals(text, "Task completed with no output", StringComparison.OrdinalIgnoreCase)
                ? "Completed with nothing new to report."
                : Truncate(text!, 360);
            body.Append('\n').Append(line);
        }
        else
        {
            body.Append("**Scheduled check failed:** ").Append(name);
            var reason = error?.Trim();
            var line = string.IsNullOrWhiteSpace(reason)
                ? "It didn't finish cleanly."
                : Truncate(CollapseWhitespace(reason!), 240);
            body.Append('\n').Append(line);
            body.Append("\nNext: Reply here if you want me to inspect or retry it.");
        }

        return body.ToString();
    }

    /// <summary>
    /// Splits only on carriage return, line feed and tab, drops empty pieces, then joins with one
    /// space, so "a\r\n\tb" becomes "a b". Runs of ordinary spaces stay as they are.
    /// </summary>
    private static string CollapseWhitespace(string value)
        => string.Join(' ', value.Trim().Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Unlike the helper in ManagerTaskUpdateFormatter, this one neither trims before the ellipsis
    /// nor normalizes line endings; the result is still at most maxChars long.
    /// </summary>
    private static string Truncate(string value, int maxChars)
        => value.Length <= maxChars ? value : value[..(maxChars - 1)] + "…";
}
