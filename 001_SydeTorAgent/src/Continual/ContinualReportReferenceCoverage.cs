/*
 * Checks whether a report cites each required record by writing its label followed by that
 * record's exact id. Bold and inline code markers are removed and the text is split into tokens.
 * Each label token is paired with the next token, or with the one after a literal "id". The result
 * lists the required kinds left uncited, and is empty when all of them are covered. It is null
 * when limits are exceeded, when a matched label's kind maps to no required record or to several,
 * or when a label is followed by a different id-like value.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Validates that a model completion names the exact typed records it assembled.
/// A label only counts when it is followed by its exact record id.
/// </summary>
public static partial class ContinualReportReferenceCoverage
{
    public static IReadOnlyList<string>? MissingKinds(
        string report,
        IReadOnlyList<ContinualReportReference> required,
        IReadOnlyList<ContinualReportReferenceLabel> labels)
    {
        // Oversized input, an empty or oversized list, or a required kind without any label makes
        // the check undecidable.
        if (report.Length > ContinualSavedReportCorrectionPolicy.MaximumReportCharacters ||
            required.Count is < 1 or > ContinualSavedReportCorrectionPolicy.MaximumReferences ||
            labels.Count is < 1 or > 128 ||
            required.Any(r => !labels.Any(l => l.Kind == r.Kind)))
        {
            return null;
        }
        var withoutDecoration = Bold().Replace(report, "$1");
        withoutDecoration = InlineCode().Replace(withoutDecoration, "$1");
        // A trailing period is dropped only from a token with no other period, so "abc123."
        // matches "abc123" but "1.2." stays as it is.
        var tokens = Tokens().Matches(withoutDecoration)
            .Select(static m => m.Value.EndsWith('.') &&
                m.Value.Count(static c => c == '.') == 1 ? m.Value[..^1] : m.Value)
            .ToArray();
        if (tokens.Length > 24_000)
        {
            return null;
        }
        var found = new HashSet<string>(StringComparer.Ordinal);
        // The loop stops one token short of the end because a label needs a following token.
        for (var index = 0; index < tokens.Length - 1; index++)
        {
            var matches = labels
                .Where(l => string.Equals(l.Label, tokens[index], StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (matches.Length == 0)
            {
                continue;
            }
            var idIndex = index + 1;
            if (tokens[idIndex].Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                if (++idIndex >= tokens.Length)
                {
                    continue;
                }
            }
            foreach (var label in matches)
            {
                // Taking two records is enough to tell exactly one match from none or several.
                var candidates = required.Where(r => r.Kind == label.Kind).Take(2).ToArray();
                var expected = candidates.Length == 1 ? candidates[0] : null;
                if (expected is null)
                {
                    return null;
                }
                if (string.Equals(tokens[idIndex], expected.RecordId, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(label.Kind);
                    continue;
                }
                // A different number, GUID or digit-led token, or a token of GUID length where a
                // GUID id is expected, counts as a wrong citation and voids the whole result.
                // Other words after a label are ignored.
                if (Guid.TryParse(tokens[idIndex], out _) ||
                    long.TryParse(tokens[idIndex], out _) ||
                    (tokens[idIndex].Length > 0 && (char.IsDigit(tokens[idIndex][0]) ||
                     (tokens[idIndex][0] == '-' && tokens[idIndex].Length > 1 && char.IsDigit(tokens[idIndex][1])) ||
                     (Guid.TryParse(expected.RecordId, out _) && tokens[idIndex].Length >= 32))))
                {
                    return null;
                }
            }
        }
        return required.Select(static r => r.Kind).Where(kind => !found.Contains(kind))
            .ToArray();
    }

    [GeneratedRegex(@"[^\s,:;()\[\]{}\""#]+", RegexOptions.CultureInvariant)]
    private static partial Regex Tokens();

    [GeneratedRegex(@"\*\*([^*\r\n]{1,256})\*\*", RegexOptions.CultureInvariant)]
    private static partial Regex Bold();

    [GeneratedRegex(@"(?<!`)`([^`\r\n]{1,256})`(?!`)", RegexOptions.CultureInvariant)]
    private static partial Regex InlineCode();
}
public sealed record ContinualReportReference(
    string Kind,
    string RecordId,
    string SourceReceiptId);
public sealed record ContinualReportReferenceLabel(string Kind, string Label);
