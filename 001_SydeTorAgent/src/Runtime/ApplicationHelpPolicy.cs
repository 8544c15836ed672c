/*
 * Detects "how do I…" questions about app operations and, when a help catalog is supplied, turns
 * the best-matching help topics into a guidance block for the model. IsUsageQuestion gates
 * BuildGuidance. RequestsRecordsToo separately spots a follow-on request to find or summarize
 * records in the same message.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Runtime;

public sealed record ApplicationHelpTopic(
    string Title,
    string HelpPath,
    string Summary,
    IReadOnlyList<string> Keywords,
    string? Instructions = null);

public static class ApplicationHelpPolicy
{
    private static readonly Regex UsageQuestion = new(
        @"\bhow\s+(?:(?:do|can|could|should|would)\s+(?:i|we)|to)\s+(?:\w+\s+){0,3}(?:give|grant|add|attach|upload|connect|disconnect|import|export|configure|enable|disable|revoke|remove|set\s+up)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches a joined request such as "also please list" or "then summarize" anywhere in the
    /// message.
    /// </summary>
    private static readonly Regex AdditionalRecordRequest = new(
        @"\b(?:and|then|also)\s+(?:please\s+)?(?:find|search|summarize|review|read|list|compare|show|check)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    public static bool IsUsageQuestion(string message) =>
        UsageQuestion.IsMatch(message);

    public static bool RequestsRecordsToo(string message) =>
        AdditionalRecordRequest.IsMatch(message);

    public static string? BuildGuidance(string message, IApplicationHelpCatalog? catalog)
    {
        if (catalog is null || !IsUsageQuestion(message))
            return null;
        // The message and each keyword are tokenised the same way, into lowercased runs of letters
        // and digits.
        HashSet<string> terms = Regex.Matches(
                message!.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(match => match.Value)
            .ToHashSet(StringComparer.Ordinal);
        (ApplicationHelpTopic Topic, int Score)[] topics = catalog.Topics
            .Select(topic => (Topic: topic,
                Score: topic.Keywords.Count(keyword => Regex.Matches(
                            keyword.ToLowerInvariant(), @"[\p{L}\p{N}]+")
                    .All(term => terms.Contains(term.Value)))))
            .Where(entry => entry.Score > 0)
            .OrderByDescending(entry => entry.Score)
            .Take(3)
            .ToArray();
        if (topics.Length == 0)
            return null;
        // A null Instructions value is interpolated as an empty line after the summary.
        return "<application-help>\n" +
            "These are help topics shipped with the running application. Use them for app instructions; user emails, memories, and old conversations do not establish current app capabilities. " +
            "Link to the relevant help or feature page. Do not invent controls, claim access has been granted, or use communication source aliases as citations for these instructions.\n" +
            string.Join("\n\n", topics.Select(
                entry => $"{entry.Topic.Title} — {entry.Topic.HelpPath}\n{entry.Topic.Summary}\n{entry.Topic.Instructions}")) +
            "\n</application-help>";
    }
}
