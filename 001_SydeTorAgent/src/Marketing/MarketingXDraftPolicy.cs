/*
 * Validates an X draft and estimates its length in weighted units. Links count as at least 23
 * units; every other rune counts as 1 or 2.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Marketing;

/// <summary>Rejects hidden control-document characters and estimates X publication length conservatively.</summary>
public static partial class MarketingXDraftPolicy
{
    public const int MaximumUnits = 280;

    public static void Validate(string? text)
    {
        // This runs before the emptiness check, so these characters get their own message.
        if (text?.Any(character => character is '\uFEFF' or '\uFFFE' or '\uFFFF') == true)
            throw new ArgumentException(
                "This X draft contains an unsupported hidden character. Remove it or paste the text again.");
        if (string.IsNullOrWhiteSpace(text) || CountUnits(text) > MaximumUnits)
            throw new ArgumentException(
                "Shorten this X draft to 280 characters or fewer. Some links and emoji count differently in this app's conservative limit.");
    }

    public static int CountUnits(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // FormC composes, for example, "e" plus a combining acute accent into one "é", which then
        // counts once.
        string normalized = text.Normalize(NormalizationForm.FormC);
        int units = 0;
        int cursor = 0;
        foreach (Match match in WebLinks().Matches(normalized))
        {
            // Trailing punctuation is left out of the link. Because the cursor stops at the
            // trimmed end, those characters are counted as ordinary text in the next gap.
            string content = match.Value.TrimEnd('.', ',', '!', '?', ';', ':', ')', ']', '}');
            units += RawUnits(normalized.AsSpan(cursor, match.Index - cursor));
            // "example.com" has 11 raw units but counts as 23; a link longer than 23 units counts
            // at its own length.
            units += Math.Max(23, RawUnits(content.AsSpan()));
            cursor = match.Index + content.Length;
        }

        return units + RawUnits(normalized.AsSpan(cursor));
    }

    private static int RawUnits(ReadOnlySpan<char> text)
    {
        int units = 0;
        // Runes in the listed ranges count 1 and all others count 2. © (169) and ® (174) are
        // forced to 2 even though they fall within 0..0x10FF. An emoji such as U+1F600 counts 2.
        foreach (Rune rune in text.EnumerateRunes())
            units += rune.Value is not (169 or 174)
                && (rune.Value is >= 0x2000 and <= 0x200D
                || rune.Value is >= 0x2010 and <= 0x201F
                || rune.Value is >= 0x2032 and <= 0x2037
                || rune.Value is >= 0 and <= 0x10FF) ? 1 : 2;
        return units;
    }

    /// <summary>
    /// This matches scheme URLs or bare domain-like tokens. The lookbehind skips tokens preceded by
    /// a letter, digit, "_" or "@", so an email's domain is not counted as a link. A match running
    /// past 1000 ms throws RegexMatchTimeoutException.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s<>\""']+|(?<![\p{L}\p{N}_@])(?:[\p{L}\p{N}][\p{L}\p{N}-]*\.)+[\p{L}][\p{L}\p{N}-]*(?:[/:?#][^\s<>\""']*)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex WebLinks();
}
