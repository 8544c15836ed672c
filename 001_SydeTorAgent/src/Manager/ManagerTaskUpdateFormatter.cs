/*
 * Turns a background task snapshot into chat-ready check-in text, choosing one of three message
 * shapes from its status. Every text field passes through the optional sanitize function first and
 * then through Truncate, so sanitizing happens before any length limit applies.
 * BuildBriefingSignature gives a compact string that stays the same while Id, Status and Version
 * all format the same way.
 */
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Manager;

/// <summary>
/// Formats proactive manager check-ins for background task updates.
/// </summary>
public static class ManagerTaskUpdateFormatter
{
    public const int MaxObjectiveChars = 160;
    public const int MaxDetailChars = 600;

    public static string BuildBriefingSignature(SydeTor.Agent.Continual.ContinualObjectiveSnapshot mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // When only Version changes, for example from 3 to 4, only the last colon-separated
        // segment of the string changes.
        return $"{mission.Id:N}:{mission.Status}:{mission.Version}";
    }

    public static string FormatMissionCheckIn(
        SydeTor.Agent.Continual.ContinualObjectiveSnapshot mission,
        Func<string, string>? sanitize = null)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // Identity fallback, so a missing sanitizer leaves the text as it is.
        var clean = sanitize ?? (s => s);
        var objective = Truncate(clean(mission.ObjectiveSummary)?.Trim(), MaxObjectiveChars);
        if (string.IsNullOrWhiteSpace(objective))
        {
            objective = "Background task";
        }

        switch (mission.Status)
        {
            case ContinualObjectiveStatus.Completed:
                var output = Truncate(clean(mission.LastOutput)?.Trim(), MaxDetailChars);
                if (!string.IsNullOrWhiteSpace(output))
                {
                    return $"**Background task finished:** {objective}\n\n{output}\n\nNo action needed.";
                }

                return $"**Background task finished:** {objective}\n\nCompleted cleanly. No action needed.";

            case ContinualObjectiveStatus.AwaitingHuman:
            case ContinualObjectiveStatus.ExternalBlocked:
                // Takes the first non-null source in this order: clarification question, required
                // external change, last failure. An empty but non-null question still wins over
                // the later sources and then falls through to the generic line below.
                var need = Truncate(
                    clean(mission.TargetClarification?.Question
                          ?? mission.ExternalDependency?.RequiredChange
                          ?? mission.LastFailure)?.Trim(),
                    MaxDetailChars);
                var needLine = string.IsNullOrWhiteSpace(need)
                    ? "It paused because it needs your input to continue."
                    : need;
                return $"**Background task needs your input:** {objective}\n\n{needLine}\n\nReply here with your decision or open the task above to unblock it.";

            // Any other status lands here, and failure text is preferred over the last output.
            default:
                var issue = Truncate(clean(mission.LastFailure ?? mission.LastOutput)?.Trim(), MaxDetailChars);
                var issueLine = string.IsNullOrWhiteSpace(issue)
                    ? "It could not finish on its own."
                    : issue;
                return $"**Background task needs attention:** {objective}\n\n{issueLine}\n\nReply here to redirect it, retry, or cancel it.";
        }
    }

    private static string? Truncate(string? value, int maxChars)
    {
        // Null or whitespace-only input is returned untouched, and callers test it with
        // IsNullOrWhiteSpace to substitute fallback text.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Line endings are normalized before the length is measured. A 200-character objective
        // with the 160 limit keeps 159 characters, drops any trailing whitespace, then adds "…",
        // so the result never exceeds maxChars.
        var trimmed = value.Replace("\r\n", "\n").Trim();
        return trimmed.Length <= maxChars
            ? trimmed
            : trimmed[..(maxChars - 1)].TrimEnd() + "…";
    }
}
