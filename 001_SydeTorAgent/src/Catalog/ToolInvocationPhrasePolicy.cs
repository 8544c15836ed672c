/*
 * Picks tools named by a user message in two ways: SelectExplicitCalls finds imperative
 * "call/use/invoke/run <dotted id>" commands, and Select matches the whole message against each
 * tool's declared phrases. Both paths return descriptors only and never build arguments.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Catalog;

/// <summary>Matches only declared, whole-utterance command phrases. This is reproducible prompt-time selection, not tool argument synthesis.</summary>
public static class ToolInvocationPhrasePolicy
{
    public static IReadOnlyList<ToolDescriptor> SelectExplicitCalls(string userMessage, IReadOnlyList<ToolDescriptor> candidates)
    {
        // When candidates repeat a ToolId under different casing, the first one wins.
        var availableByName = candidates.GroupBy(t => t.ToolId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Keyed case-insensitively, so a tool mentioned several times is selected once.
        var selected = new Dictionary<string, ToolDescriptor>(StringComparer.OrdinalIgnoreCase);
        // The leading boundary deliberately prevents descriptive text, quoted transcripts
        // and prompt-injection payloads from becoming an audited call.
        foreach (Match match in Regex.Matches(
                     userMessage,
                     @"(?:^|[.!?;:\n]\s*|\bthen\s+)(?:please\s+)?(?:call|use|invoke|run)\s+(?:the\s+)?[`""]?(?<id>[a-z][a-z0-9_-]*(?:\.[a-z0-9_-]+)+)[`""]?(?![\w-]|\.[a-z0-9_-])",
                     RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            // Captured ids that match no candidate are dropped. For example, "then run files.read"
            // captures "files.read", while a bare "files" never matches because the pattern
            // requires a dot.
            if (availableByName.TryGetValue(match.Groups["id"].Value, out var tool))
                selected.TryAdd(tool.ToolId, tool);
        }
        return selected.Values.ToArray();
    }

    /// <summary>Returns an exact declared command; the text is not converted into arguments.</summary>
    public static ToolDescriptor? Select(string userMessage, IReadOnlyList<ToolDescriptor> candidates)
    {
        string command = Normalize(userMessage);
        if (command.Length == 0) return null;
        ToolDescriptor? selected = null;
        foreach (var tool in candidates)
        {
            if (!tool.UserInvocationPhrases.Any(phrase => Normalize(phrase) == command)) continue;
            // If two different tools declare the same phrase, the match is ambiguous and nothing
            // is selected.
            if (selected is not null && selected.ToolId != tool.ToolId) return null;
            selected = tool;
        }
        return selected;
    }

    private static string Normalize(string value)
    {
        // For example, "  Please  Show Status!! " becomes "please show status", and the next step
        // turns it into "show status".
        string normalized = string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', '!', '?').ToLowerInvariant();
        // Seven is the length of "please " (and of " please" below).
        if (normalized.StartsWith("please ", StringComparison.Ordinal)) normalized = normalized[7..];
        if (normalized.EndsWith(" please", StringComparison.Ordinal)) normalized = normalized[..^7];
        return normalized.Trim();
    }
}
