namespace SydeTor.Agent.Continual;

using System.Globalization;

/// <summary>
/// Centralises the host-authored wrapper used around a durable objective.
/// </summary>
/// <remarks>
/// The wrapper contains instructions and may be mentioned inside user task text.
/// The first objective section is used and a host-written length delimits it, so neither
/// heading text nor later directives can be mistaken for trusted instructions.
/// </remarks>
public static class ContinualObjectivePromptEnvelope
{
    private const string EnvelopePrefix = "Continue the durable objective below.";
    private const string OriginalObjectiveHeading = "## Original objective";
    private const string OriginalUserObjectiveHeading = "## Original user objective";
    private const string LengthMarker = " [characters:";
    private const string LegacyNextHostHeading = "## Why it remains active";

    /// <summary>Heading that separates the sequenced subsequent user corrections
    /// from the original objective, which ships intact alongside them — the
    /// corrections refine or extend the Goal, and a replacement states its own
    /// scope, so nothing may usurp the Goal field.</summary>
    public const string TaskCorrectionsHeading =
        "## Subsequent user task corrections (ordered; later corrections refine earlier work)";

    /// <summary>
    /// Serializes the original objective for inclusion within the Goal field of an envelope.
    /// </summary>
    /// <param name="objective">The user's original objective text.</param>
    /// <returns>The serialized heading with the objective text and its character length.</returns>
    public static string FormatOriginalObjectiveSection(string objective)
        => FormatObjectiveSection(OriginalObjectiveHeading, objective);

    /// <summary>
    /// Serializes the original user objective for inclusion within the Goal field of an envelope.
    /// </summary>
    /// <param name="objective">The user's original objective text.</param>
    /// <returns>The serialized heading with the objective text and its character length.</returns>
    public static string FormatOriginalUserObjectiveSection(string objective)
        => FormatObjectiveSection(OriginalUserObjectiveHeading, objective);

    /// <summary>
    /// Determines whether the consumable user prompt is a retained host continuation envelope.
    /// </summary>
    public static bool IsHostEnvelope(string? message) => TryGetEnvelopeStart(message, out _);

    /// <summary>
    /// Recovers retained user objective from a host envelope, or returns the original message unchanged.
    /// </summary>
    public static string? ExtractObjectiveOrOriginal(string? message)
    {
        // Null or blank input and non-envelope text come back unchanged. An envelope whose
        // objective cannot be recovered yields an empty string, never the envelope text.
        if (string.IsNullOrWhiteSpace(message)) return message;
        if (!TryGetEnvelopeStart(message, out var envelopeStart)) return message;
        // Only the earliest objective heading after the prefix is used. Any later heading, even
        // one quoted inside the objective, is ignored.
        if (!TryFindFirstObjectiveHeading(message, envelopeStart, out var headingIndex, out var heading)) return string.Empty;
        // The length-delimited form is tried first. The legacy form is the fallback for headings
        // without a length marker.
        if (TryExtractLengthDelimited(message, headingIndex, heading, out var objective)
            || TryExtractLegacy(message, headingIndex, heading, out objective))
        {
            return objective.Trim();
        }

        return string.Empty;
    }

    private static bool TryGetEnvelopeStart(string? message, out int envelopeStart)
    {
        envelopeStart = 0;
        if (string.IsNullOrWhiteSpace(message)) return false;
        while (envelopeStart < message.Length && char.IsWhiteSpace(message[envelopeStart])) envelopeStart++;
        return message.AsSpan(envelopeStart).StartsWith(EnvelopePrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatObjectiveSection(string heading, string objective)
    {
        ArgumentNullException.ThrowIfNull(objective);
        // For "abc" this yields the heading, " [characters:3]", a newline and "abc". The count is
        // string.Length in UTF-16 code units, which the reader relies on.
        return $"{heading}{LengthMarker}{objective.Length}]\n{objective}";
    }

    private static bool TryExtractLengthDelimited(
        string message,
        int headerIndex,
        string heading,
        out string objective)
    {
        objective = string.Empty;
        // The marker is a simple wire contract: an authentic header says how many
        // UTF-16 code units belong to its section. User text never affects this
        // directive and may even contain a plausible marker.
        var prefix = heading + LengthMarker;
        if (!message.AsSpan(headerIndex).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var digitStart = headerIndex + prefix.Length;
        var digitEnd = message.IndexOf(']', digitStart);
        // NumberStyles.None accepts digits only, so a sign or a space, as in "[characters: 3]",
        // makes this form fail.
        if (digitEnd < 0 ||
            !int.TryParse(
                message.AsSpan(digitStart, digitEnd - digitStart),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var length) ||
            length < 0 || length > message.Length)
        {
            return false;
        }

        var sectionStart = SkipSingleLineEnding(message, digitEnd + 1);
        // Compares against Length minus length instead of adding, so a large declared length
        // cannot overflow.
        if (sectionStart < 0 || sectionStart > message.Length - length) return false;

        var sectionEnd = sectionStart + length;
        var after = SkipLineEndings(message, sectionEnd);
        // After any line endings, the declared span must be followed by a known host heading on
        // its own line; otherwise the count is rejected. A section that simply ends the message
        // fails here.
        if (!StartsWithHeadingLine(message, TaskCorrectionsHeading, after) &&
            !StartsWithHeadingLine(message, LegacyNextHostHeading, after))
        {
            return false;
        }

        objective = message.Substring(sectionStart, length);
        return true;
    }

    private static bool TryExtractLegacy(string message, int headingIndex, string heading, out string objective)
    {
        objective = string.Empty;
        // The legacy form needs exactly one line ending right after the heading, so a heading
        // carrying a length marker never matches here.
        var sectionStart = SkipSingleLineEnding(message, headingIndex + heading.Length);
        if (sectionStart < 0) return false;

        // The objective ends at the first line that starts with the legacy next heading, wherever
        // that line appears.
        var end = FindHeadingLine(message, LegacyNextHostHeading, sectionStart);
        // Also covers the not-found result of -1.
        if (end < sectionStart) return false;
        objective = message[sectionStart..end];
        return !string.IsNullOrWhiteSpace(objective);
    }

    private static bool TryFindFirstObjectiveHeading(
        string message,
        int envelopeStart,
        out int headingIndex,
        out string heading)
    {
        var searchStart = envelopeStart + EnvelopePrefix.Length;
        var original = FindHeadingLine(message, OriginalUserObjectiveHeading, searchStart);
        var compatibility = FindHeadingLine(message, OriginalObjectiveHeading, searchStart);
        // When neither heading exists, headingIndex is -1 and the chosen heading means nothing.
        // The return value reports this.
        headingIndex = EarliestIndex(original, compatibility);
        heading = headingIndex == original
            ? OriginalUserObjectiveHeading
            : OriginalObjectiveHeading;
        return headingIndex >= 0;
    }

    private static int EarliestIndex(int first, int second)
        => first < 0 ? second : second < 0 ? first : Math.Min(first, second);

    private static int FindHeadingLine(string message, string headingPrefix, int startIndex)
    {
        var searchIndex = Math.Max(0, startIndex);
        while (searchIndex < message.Length)
        {
            var index = message.IndexOf(headingPrefix, searchIndex, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return -1;
            // A match counts only at message start or right after '\n', which also covers CRLF.
            // The heading is a prefix, so text after it on the line, such as the length marker, is
            // allowed.
            if (index == 0 || message[index - 1] == '\n') return index;
            searchIndex = index + headingPrefix.Length;
        }

        return -1;
    }

    private static bool StartsWithHeadingLine(string message, string heading, int index)
    {
        if (index < 0 || index + heading.Length > message.Length) return false;
        if (!message.AsSpan(index).StartsWith(heading, StringComparison.OrdinalIgnoreCase)) return false;
        var after = index + heading.Length;
        // Here the heading must end the line or the message.
        return after == message.Length || message[after] is '\n' or '\r';
    }

    /// <summary>
    /// Returns the index after exactly one \n or \r\n, or -1. A lone '\r' or any other character
    /// fails.
    /// </summary>
    private static int SkipSingleLineEnding(string message, int index)
    {
        if (index >= message.Length) return -1;
        if (message[index] == '\r')
        {
            if (index + 1 >= message.Length || message[index + 1] != '\n') return -1;
            return index + 2;
        }
        return message[index] == '\n' ? index + 1 : -1;
    }

    private static int SkipLineEndings(string message, int index)
    {
        while (index < message.Length && message[index] is '\n' or '\r') index++;
        return index;
    }
}
