using System.Text;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Neutralises third-party MCP content before it is interpolated into agent prompts or
/// diagnostics. The connector cannot know a model consumer, so hosts can choose a stricter
/// presentation-specific limit through the explicit parameters below.
/// </summary>
public static class McpTextSanitizer
{
    /// <summary>
    /// Defaults only; callers can pass a stricter maxLength to either Sanitize method.
    /// </summary>
    public const int MaxDescriptionLength = 2_048;
    public const int MaxResultLength = 128 * 1024;

    public static string? SanitizeDescription(string? text, int maxLength = MaxDescriptionLength)
    {
        if (text is null) return null;
        var clean = StripControlCharacters(text);
        // Descriptions end with a bare ellipsis, while results name the omitted count; both
        // lengths count UTF-16 units, so a cut can split a surrogate pair.
        return clean.Length <= maxLength ? clean : clean[..maxLength] + "…";
    }

    public static string SanitizeResult(string? text, int maxLength = MaxResultLength)
        => Truncate(StripControlCharacters(text ?? string.Empty), maxLength);

    public static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength) return text;
        var omitted = text.Length - maxLength;
        // E.g. 130,000 characters with the default limit keeps 131,072? No: only longer text is
        // cut, so 140,000 keeps 131,072 and reports 8,928 omitted.
        return $"{text[..maxLength]}\n[truncated: {omitted} characters omitted]";
    }

    /// <summary>
    /// Strips ASCII control characters while retaining tabs and newlines.
    /// </summary>
    public static string StripControlCharacters(string text)
    {
        // A first pass returns the input instance unchanged when nothing needs stripping, avoiding
        // an allocation on the common path.
        if (string.IsNullOrEmpty(text)) return text;
        var needsChange = false;
        foreach (var ch in text)
        {
            if (IsDisallowedControl(ch)) { needsChange = true; break; }
        }
        if (!needsChange) return text;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!IsDisallowedControl(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Carriage return is kept alongside tab and newline; only C0 controls and DEL are removed,
    /// leaving C1 and other Unicode controls intact.
    /// </summary>
    static bool IsDisallowedControl(char ch)
        => (ch < 0x20 && ch is not '\t' and not '\n' and not '\r') || ch == 0x7F;
}
