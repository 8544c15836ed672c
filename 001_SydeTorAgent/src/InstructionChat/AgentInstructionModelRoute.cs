/*
 * Scans an operating manual for one provider/model rule written as "model: provider/model", "use
 * provider/model" or "use model on provider". Parse collects every line any of the three patterns
 * matches and normalizes whitespace and trailing punctuation. It returns Invalid when more than
 * one distinct pair remains or a length is out of range. A valid route carries the pair, a
 * lowercase hex SHA-256 of both, and the matched line, trimmed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.InstructionChat;

public sealed record AgentInstructionModelRoute(
    string Provider,
    string Model,
    string InstructionFingerprint,
    string DirectiveText);

public sealed record AgentInstructionModelRouteParseResult(
    AgentInstructionModelRouteStatus Status,
    AgentInstructionModelRoute? Route = null,
    string? Error = null);

public static partial class AgentInstructionModelRouteParser
{
    /// <summary>
    /// The provider starts with a letter and runs 2-50 characters of letters, digits, spaces, dots,
    /// underscores or hyphens; the model ends before a backtick or the end of the line.
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*(?:[-*]\s*)?model\s*:\s*(?<provider>[A-Za-z][A-Za-z0-9 ._-]{1,49})\s*/\s*(?<model>[^\r\n`]+?)\s*$")]
    private static partial Regex LabelDirective();

    [GeneratedRegex(@"(?im)^\s*(?:[-*]\s*)?use\s+(?:the\s+)?(?:model\s+)?(?<provider>[A-Za-z][A-Za-z0-9 ._-]{1,49})\s*/\s*(?<model>[^\r\n`]+?)(?:\s+as\s+(?:the\s+)?model)?[.!]?\s*$")]
    private static partial Regex SlashDirective();

    /// <summary>
    /// The lazy model group stops at the first " on " that is followed by a valid provider and the
    /// end of the line.
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*(?:[-*]\s*)?use\s+(?:the\s+)?(?:model\s+)?(?<model>[^\r\n`]+?)\s+on\s+(?<provider>[A-Za-z][A-Za-z0-9 ._-]{1,49})[.!]?\s*$")]
    private static partial Regex OnDirective();

    public static AgentInstructionModelRouteParseResult Parse(string? instructionText)
    {
        if (string.IsNullOrWhiteSpace(instructionText))
            return new AgentInstructionModelRouteParseResult(AgentInstructionModelRouteStatus.NotSpecified);

        var matches = new List<(int Index, string Provider, string Model, string DirectiveText)>();
        AddMatches(LabelDirective(), instructionText, matches);
        AddMatches(SlashDirective(), instructionText, matches);
        AddMatches(OnDirective(), instructionText, matches);
        if (matches.Count == 0)
            return new AgentInstructionModelRouteParseResult(AgentInstructionModelRouteStatus.NotSpecified);

        // Distinct compares normalized pairs, so a repeated rule or one written two ways counts
        // once: "model: openai / gpt-4o" and "use openai/gpt-4o." both become (openai, gpt-4o).
        var candidates = matches.Select(match => (
            Provider: NormalizeProvider(match.Provider),
            Model: NormalizeModel(match.Model))).Distinct().ToList();
        if (candidates.Count > 1)
            return new AgentInstructionModelRouteParseResult(
                AgentInstructionModelRouteStatus.Invalid,
                Error: "The operating manual contains conflicting model directives. Keep exactly one provider/model rule.");

        // All matches name the same pair here, so the last match by position only decides which
        // directive text is returned.
        var binding = matches.OrderBy(match => match.Index).Last();
        var provider = NormalizeProvider(binding.Provider);
        var model = NormalizeModel(binding.Model);
        // The model pattern has no upper length bound, so both lengths are checked after
        // normalization.
        if (provider.Length is < 2 or > 50 || model.Length is < 1 or > 300)
            return new AgentInstructionModelRouteParseResult(
                AgentInstructionModelRouteStatus.Invalid,
                Error: "The model directive must name a provider (2-50 characters) and model (1-300 characters).");

        // The newline separator keeps provider "ab" with model "c" apart from "a" with "bc".
        var fingerprint = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(provider + "\n" + model)))
            .ToLowerInvariant();
        return new AgentInstructionModelRouteParseResult(
            AgentInstructionModelRouteStatus.Valid,
            new AgentInstructionModelRoute(
                provider,
                model,
                fingerprint,
                binding.DirectiveText.Trim()));
    }

    private static void AddMatches(
        Regex regex,
        string text,
        ICollection<(int Index, string Provider, string Model, string DirectiveText)> output)
    {
        foreach (Match match in regex.Matches(text))
        {
            if (!match.Success) continue;
            output.Add((
                match.Index,
                match.Groups["provider"].Value,
                match.Groups["model"].Value,
                match.Value));
        }
    }

    /// <summary>
    /// Collapses each run of whitespace to a single space: "gpt  4o " becomes "gpt 4o".
    /// </summary>
    private static string Normalize(string value)
        => string.Join(' ', value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// "gpt-4o;" becomes "gpt-4o", because the model pattern lets trailing punctuation into the
    /// group.
    /// </summary>
    private static string NormalizeProvider(string value) => Normalize(value).TrimEnd('.', '!', ';');

    private static string NormalizeModel(string value) => Normalize(value).TrimEnd('.', '!', ';');
}
