/*
 * Decides whether a user turn withholds every model tool. It looks for a direct refusal such as
 * "do not use tools" or "answer without tools" in the text the user authored. The request overload
 * first honors a host-level withhold. It then chooses which text to judge and which flag gates it:
 * the mission intent, the authenticated original, an objective extracted from a continuation
 * envelope, or the raw message. Every regex runs with a 250 ms timeout, so input that takes too
 * long throws RegexMatchTimeoutException instead of hanging.
 */
using System.Text.RegularExpressions;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Detects an explicit authenticated turn-level withholding of model tools.
/// </summary>
/// <remarks>
/// Recognition runs only over the authored clauses of the message: fenced code,
/// tagged content, block quotes, indented code, quoted spans and anything after
/// a line-start introduction of pasted content do not authorize suppression.
/// A directive followed by a qualifying clause ("except", "unless", ...) does
/// not count either.
/// </remarks>
public static class UserToolUseRestriction
{
    /// <summary>
    /// Fixed instruction text exposed to callers; nothing in this class reads it.
    /// </summary>
    public const string Guidance = """
        Answer without tools or automatic retrieval of personal-data context, using the supplied conversation content and standing instructions. The authenticated request withholds tool use. If the requested answer cannot be established from that content, say so honestly.
        """;

    /// <summary>
    /// Unauthenticated or blank input never withholds tools.
    /// </summary>
    public static bool WithholdsAllTools(string message, bool authenticated = true)
    {
        if (!authenticated || string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var original = ContinualObjectivePromptEnvelope.ExtractObjectiveOrOriginal(message);
        // A host envelope with no extractable objective yields false instead of having the
        // envelope's own wording scanned.
        if (ContinualObjectivePromptEnvelope.IsHostEnvelope(message) && string.IsNullOrWhiteSpace(original))
        {
            return false;
        }

        return WithholdsAuthenticatedOriginal(original);
    }

    public static bool WithholdsAuthenticatedOriginal(string original, bool authenticated = true)
    {
        if (!authenticated || string.IsNullOrWhiteSpace(original))
        {
            return false;
        }

        var authoredClauses = AuthoredClauses(original);
        // A directive counts only at the start of the text or after one of . ! ? ; : or a newline.
        // It may open with "please", and must be followed, after optional spaces, by the end of
        // the text or by punctuation or a newline. For example, "Fine. Don’t use any tools."
        // matches, while "Don't use tools yet" does not.
        foreach (Match match in Regex.Matches(
            authoredClauses,
            @"(?:^|[.!?;:\n]\s*)(?:please\s+)?(?:do\s+not|don't|don’t|never)\s+(?:use|call|invoke|run)\s+(?:any\s+)?tools(?:\s+at\s+all)?(?=\s*(?:$|[.!?;,\n]))|(?:^|[.!?;:\n]\s*)(?:please\s+)?(?:answer|reply|respond)\s+without\s+(?:using\s+)?(?:any\s+)?tools(?=\s*(?:$|[.!?;,\n]))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            MatchTimeout))
        {
            // The qualifier check reads the text right after the match. "Don't use tools, unless
            // needed" is skipped, and scanning continues to any later directive.
            var following = authoredClauses[(match.Index + match.Length)..];
            if (!Regex.IsMatch(
                following,
                @"^\s*(?:,\s*)?(?:except|unless|but|when|while|only|for|to)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                MatchTimeout))
            {
                // A single unqualified directive is enough.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Precedence is mission intent, then the authenticated original, then an objective extracted
    /// from a continuation, then the raw message. A mission turn without its intent throws instead
    /// of falling through.
    /// </summary>
    public static string OriginalUserMessage(AgentTurnRequest request)
    {
        // Mission turns are judged on the mission's original user intent.
        if (request.MissionObjectiveId.HasValue)
        {
            return request.MissionOriginalUserIntent
                ?? throw new InvalidOperationException(
                    "A mission turn requires its original authenticated intent.");
        }

        if (request.AuthenticatedOriginalUserMessage is not null)
        {
            return request.AuthenticatedOriginalUserMessage;
        }

        if (request.IsContinuation)
        {
            var original = ContinualObjectivePromptEnvelope.ExtractObjectiveOrOriginal(request.UserMessage);
            if (!string.IsNullOrWhiteSpace(original))
            {
                return original;
            }
        }

        return request.UserMessage;
    }

    public static bool WithholdsAllTools(AgentTurnRequest request)
    {
        // The host's own decision to withhold tools is absolute.
        if (request.HostToolsWithheld)
        {
            return true;
        }

        // Without a mission intent or an authenticated original message, the
        // message text only counts when the user initiated the turn.
        if (!request.MissionObjectiveId.HasValue && request.AuthenticatedOriginalUserMessage is null)
        {
            // This path goes through the string overload, so a host envelope with no objective
            // still yields false.
            return WithholdsAllTools(OriginalUserMessage(request), request.CommunicationScopeUserInitiated);
        }

        // The chosen text is treated as authenticated and goes straight to the clause scan.
        // OriginalUserMessage may throw here for a mission turn that lacks its intent.
        return WithholdsAuthenticatedOriginal(OriginalUserMessage(request), true);
    }

    private static string AuthoredClauses(string original)
    {
        // Fences are removed first so backticks inside them are not later paired as inline code.
        // An unclosed fence consumes the rest of the text.
        var preserved = Regex.Replace(
            original,
            @"```[\s\S]*?(?:```|$)|~~~[\s\S]*?(?:~~~|$)",
            " quoted ",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // An unclosed tag also swallows everything after it.
        preserved = Regex.Replace(
            preserved,
            @"<(?:untrusted|document|tool-result|context-pack)\b[^>]*>[\s\S]*?(?:</(?:untrusted|document|tool-result|context-pack)>|$)",
            " quoted ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            MatchTimeout);
        // The replacement keeps a newline so the following line still begins after a \n, which the
        // directive regex accepts as a clause start.
        preserved = Regex.Replace(
            preserved,
            @"(?m)^\s*>[^\n]*(?:\n|$)|(?m)^(?: {4}|\t)[^\n]*(?:\n|$)",
            " quoted\n",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // A single quote counts only when it is not inside a word, so the apostrophe in "don't"
        // survives. Single-quoted spans cannot cross lines.
        preserved = Regex.Replace(
            preserved,
            @"""[^""]*(?:""|$)|“[^”]*(?:”|$)|`[^`]*(?:`|$)|(?<![\p{L}\p{N}])'[^'\n]*'(?![\p{L}\p{N}])",
            " quoted ",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // Stripping list markers such as "- " or "1) " leaves "\n- Don't use tools" starting right
        // after its newline, so the directive regex can match it.
        preserved = Regex.Replace(
            preserved,
            @"(?m)^[ \t]{0,3}(?:(?:[-*+] |\d+[.)] )(?=\S))?",
            "",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // Emphasis markers are removed but their content is kept, so "**Don't use tools.**" still
        // matches. Markers touching letters or digits, as in snake_case, are left alone.
        preserved = Regex.Replace(
            preserved,
            @"(?<![\p{L}\p{N}_*])(?<marker>\*\*|__|\*|_)(?=\S)(?<content>[^\r\n]*?\S)\k<marker>(?![\p{L}\p{N}_*])",
            "${content}",
            RegexOptions.CultureInvariant,
            MatchTimeout);

        // A line-start introduction of pasted or quoted content ("Pasted text:",
        // "Tool output:", "Review this document:") ends the authored part.
        var quotedContent = Regex.Match(
            preserved,
            @"(?im)^\s*(?:(?:here (?:is|are)(?: the)?|the)\s+)?(?:pasted (?:text|message|content)|text to (?:review|summarize|translate)|(?:tool|model) (?:output|reply)|quoted (?:text|message)|(?:review|summarize|translate|explain) (?:this|the following)(?: (?:text|message|document|content))?)\s*:",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // Everything from the first introduction line onward is dropped. Because this runs after
        // the replacements, an introduction inside a fence or quote has already been removed and
        // does not truncate.
        return quotedContent.Success ? preserved[..quotedContent.Index] : preserved;
    }

    /// <summary>
    /// The limit applies to each regex call separately, and none of these methods catch the timeout
    /// exception.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);
}
