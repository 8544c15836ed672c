/*
 * Turns goal states into status text, strips leading controls out of message text, and resolves an
 * @-prefixed recipient against goal contacts and provider lanes. Parse works in stages, each on
 * what the last one left: reply prefixes, then an optional handle, then an optional kind tag.
 * Resolve stands apart from Parse, and on every error it returns the original text so the draft
 * survives.
 */
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Communication;

public static class GoalMailboxStatus
{
    /// <summary>
    /// Most statuses map to null. AttentionRequired gets its text only when no next attempt time is
    /// set.
    /// </summary>
    public static string? Detail(ContinualObjectiveStatus status, DateTimeOffset? nextAttemptAtUtc) => status switch
    {
        ContinualObjectiveStatus.Paused => "Work is paused. Sending a message saves it without resuming work.",
        ContinualObjectiveStatus.WaitingForInput => "Work is waiting for input before it can continue.",
        ContinualObjectiveStatus.Uncertain => "An earlier action needs outcome inspection before work can continue. It must not be repeated just to obtain proof.",
        ContinualObjectiveStatus.DeliveryBlocked => "Delivery is blocked. The existing result and your message are retained.",
        ContinualObjectiveStatus.AttentionRequired when nextAttemptAtUtc is not null => null,
        ContinualObjectiveStatus.AttentionRequired => "Work needs attention before it can continue.",
        _ => null
    };

    /// <summary>
    /// A null, empty or whitespace blocker adds nothing. Otherwise the blocker follows the status
    /// detail.
    /// </summary>
    public static string Acknowledgment(string detail, string? blocker)
        => "Message saved. At this update, the agent had not read it. " +
           "Recorded status: " + detail + (string.IsNullOrWhiteSpace(blocker) ? "" : " Recorded blocker: " + blocker) +
           " This is a host status receipt, not an agent reply.";

    public static bool IsAgentReply(GoalReply reply) => reply.Origin == GoalReplyOrigin.Agent;
}

public sealed record GoalMessageControlsResult(string? Handle, GoalMessageKind? Kind, string Text);

public static class GoalMessageControls
{
    public static GoalMessageControlsResult Parse(string text, bool replySubject =false)
    {
        var subject = replySubject
            ? System.Text.RegularExpressions.Regex.Replace(text, @"^(?:(?:re|fw|fwd):\s*)+", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            : text;
        var trimmed = subject.TrimStart();
        // The lookahead needs whitespace, a comma, a colon, a dash or the end of the text after
        // the handle. So '@ops.x' yields no handle and the text is left as it was.
        var target =System.Text.RegularExpressions.Regex.Match(trimmed, @"^@[a-zA-Z0-9][a-zA-Z0-9_-]*(?=\s|[,:—–]|$)");
        var handle = target.Success ? target.Value : null;
        if (handle is not null)
            subject = trimmed[target.Length..].TrimStart(' ', '\t', '\r', '\n', ',', ':', '—', '–');
        // The tag must come first and be followed by whitespace or the end of the text. Case is
        // ignored, so '[IDEA]' maps to Idea.
        var kind =System.Text.RegularExpressions.Regex.Match(subject.TrimStart(), @"^\[(question|idea|correction|answer)\](?=\s|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        GoalMessageKind? parsedKind = kind.Success
            ? kind.Groups[1].Value.ToLowerInvariant() switch
            {
                "question" => GoalMessageKind.Question, "idea" => GoalMessageKind.Idea,
                "correction" => GoalMessageKind.Correction, "answer" => GoalMessageKind.Answer, _ => null
            } : null;
        if (parsedKind is not null)
            subject = subject.TrimStart()[kind.Length..].TrimStart();
        return new(handle, parsedKind, subject);
    }
}

public sealed record GoalMention(GoalContact? Contact, string Text, string? Error =null)
{
    public bool MayBeFileReference {get; init; } = false;
}

public static class GoalMessageRouting
{
    public static GoalMention Resolve(string text, IReadOnlyList<GoalContact> contacts,IEnumerable<string> lanes, bool hasAttachments = false)
    {
        if (!text.StartsWith('@'))
            return new(null, text);
        var explicitGoal = text.StartsWith("@goal:", StringComparison.OrdinalIgnoreCase);
        var raw = text[(explicitGoal ? 6 : 1)..];
        var quoted = raw.StartsWith('"');
        string name;
        string body;
        if (quoted)
        {
            var close = raw.IndexOf('"', 1);
            if (close < 0) return new(null, text, "Close the quoted goal name before sending.");
            name = raw[1..close];
            body = raw[(close + 1)..].Trim();
        }
        else
        {
            var split = raw.IndexOfAny([' ', '\t', '\n', '\r']);
            name = split < 0 ? raw : raw[..split];
            body = split < 0 ? "" : raw[(split + 1)..].Trim();
        }
        // A name matches a contact's handle or display name, ignoring case. Entries with the same
        // GoalId collapse into one, so only distinct goals count toward ambiguity.
        var matches = contacts
            .Where(c => string.Equals(c.Handle, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(static c => c.GoalId).ToArray();
        // Lanes are checked only without the @goal: prefix, which lets a user force a goal when a
        // lane has the same name.
        var laneMatch = !explicitGoal && lanes.Any(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase));
        if (matches.Length > 1 || (matches.Length > 0 && laneMatch))
            return new(null, text, "That name has more than one recipient. Choose the goal in Agent inbox, or use @goal:handle to distinguish it from a provider.");
        if (matches.Length == 1)
        {
            if (matches[0].IsClosed)
                return new(null, text, "This goal is closed. Its history remains in Agent inbox. Start another goal to continue; your draft was kept.");
            if (body.Length == 0 && !hasAttachments) return new(null, text, "Add a message after the goal name.");
            // An empty body is accepted only with attachments, and a fixed placeholder text then
            // stands in for it.
            return new(matches[0], body.Length == 0 ? "[The user sent attached files without a text message.]" : body);
        }
        if (laneMatch) return new(null, text);
        // Only an unquoted, non-explicit, non-empty name that matches nothing is flagged as a
        // possible file reference.
        return new(null, text, "No goal or provider matches that name. Choose a recipient in Agent inbox or use /lanes.")
        {
            MayBeFileReference = name.Length > 0 && !explicitGoal && !quoted
        };
    }
}
