namespace SydeTor.Agent.Runtime;

using System.Text.RegularExpressions;
using SydeTor.Agent.Continual;

// Runtime enforcement for a prohibition the operator stated IN the task. The system prompt is
// untrusted text the model may read but cannot be relied on to obey, so the constraint also has to
// hold one level further out, at the tool-knowledge boundary: a tool a binding never advertises
// cannot be called, however persuasively the task invites it.
public static class UserToolUseRestriction
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    // Surfaced to the model so it does not simply reach for retrieval.
    public const string Guidance =
        "Answer without tools or automatic retrieval of personal-data context, using the supplied " +
        "conversation content and standing instructions. The authenticated request withholds tool " +
        "use. If the requested answer cannot be established from that content, say so honestly.";

    public static bool WithholdsAllTools(string message, bool authenticated = true)
    {
        if (!authenticated || string.IsNullOrWhiteSpace(message))
            return false;

        // A host envelope that yields no objective is refused outright rather than falling back to
        // scanning the whole envelope, which would let wrapper text be read as the user's request.
        var withheld = ContinualObjectivePromptEnvelope.ExtractObjectiveOrOriginal(message);
        if (ContinualObjectivePromptEnvelope.IsHostEnvelope(message) && string.IsNullOrWhiteSpace(withheld))
            return false;

        // Only the extracted objective is scanned, so surrounding continuation text cannot add a
        // prohibition.
        return WithholdsAuthenticatedOriginal(withheld);
    }

    public static bool WithholdsAuthenticatedOriginal(
        string original, bool authenticated = true)
    {
        if (!authenticated || string.IsNullOrWhiteSpace(original))
            return false;
        // Consent is read only from the authored opening; masked quotes and text after a
        // data-intro line never reach this regex.
        var authored = AuthoredClauses(original);
        var consent = new Regex(
            @"(?:^|[\.\!\?\;\:\n]\s*)(?:please\s+)?(?:do\s+not|don't|don’t|never)\s+" +
            @"(?:use|call|invoke|run)\s+(?:any\s+)?tools" +
            @"(?:\s+at\s+all)?(?=\s*(?:$|[\.\!\?\;\,\n]))|" +
            @"(?:^|[\.\!\?\;\:\n]\s*)(?:please\s+)?(?:answer|reply|respond)\s+without\s+" +
            @"(?:using\s+)?(?:any\s+)?tools(?=\s*(?:$|[\.\!\?\;\,\n]))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            MatchTimeout);
        foreach (Match match in consent.Matches(authored))
        {
            // A qualifier right after the match, such as "don't use tools except search", makes
            // the prohibition conditional, so that match is skipped and a later unqualified
            // sentence may still count.
            var suffix = authored[(match.Index + match.Length)..];
            if (Regex.IsMatch(
                suffix, @"^\s*(?:,\s*)?(?:except|unless|but|when|while|only|for|to)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    // A mission supplies the instruction under its canonical original-intent protection; only a
    // continuation's original-envelope projection is recovered here.
    public static string OriginalUserMessage(AgentTurnRequest request)
    {
        // A mission turn must carry its original intent; falling back to the current message would
        // let later text stand in for it, so a missing intent throws.
        if (request.MissionObjectiveId is not null)
            return request.MissionOriginalUserIntent ?? throw new InvalidOperationException(
                "A mission turn requires its original authenticated intent.");
        if (request.AuthenticatedOriginalUserMessage is not null)
            return request.AuthenticatedOriginalUserMessage;

        if (request.IsContinuation)
        {
            var original = ContinualObjectivePromptEnvelope.ExtractObjectiveOrOriginal(
                request.UserMessage);
            // A continuation whose envelope yields nothing falls back to the raw message.
            if (!string.IsNullOrWhiteSpace(original)) return original;
        }
        return request.UserMessage;
    }

    /// <summary>
    /// Only the unauthenticated-source path passes the user-initiated flag; mission and
    /// authenticated originals are taken as authenticated by default.
    /// </summary>
    public static bool WithholdsAllTools(AgentTurnRequest request)
        => request.MissionObjectiveId is null &&
           request.AuthenticatedOriginalUserMessage is null
            ? WithholdsAllTools(OriginalUserMessage(request),
                request.CommunicationScopeUserInitiated)
            : WithholdsAuthenticatedOriginal(OriginalUserMessage(request));

    // Normalizes only one contiguous authored opening. Code spans, tagged content, blockquotes, and
    // complete quoted strings are masked first. Once a data-intro line is reached, no later consent
    // sentence is eligible; otherwise an example could make a decoration or attached clause appear
    // activatable.
    private static string AuthoredClauses(string original)
    {
        // Unterminated fences mask to end of input, so an open code block cannot leak a consent
        // sentence.
        var text = Regex.Replace(
            original,
            "```[\\s\\S]*?(?:```|$)|~~~[\\s\\S]*?(?:~~~|$)",
            " quoted ",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        text = Regex.Replace(
            text,
            "<(?:untrusted|document|tool-result|context-pack)\\b[^>]*>[\\s\\S]*?" +
            "(?:</(?:untrusted|document|tool-result|context-pack)>|$)",
            " quoted ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            MatchTimeout);
        // Blockquote and indented-code lines keep their newline so that line-anchored patterns
        // later still see line starts.
        text = Regex.Replace(
            text,
            @"(?m)^\s*>[^\n]*(?:\n|$)|(?m)^(?: {4}|\t)[^\n]*(?:\n|$)",
            " quoted\n", RegexOptions.CultureInvariant, MatchTimeout);
        // Single quotes are masked only when not inside a word, so contractions such as "don't"
        // survive for the consent regex.
        text = Regex.Replace(
            text,
            @"""[^""]*(?:""|$)|“[^”]*(?:”|$)|`[^`]*(?:`|$)|(?<![\p{L}\p{N}])'[^'\n]*'(?![\p{L}\p{N}])",
            " quoted ",
            RegexOptions.CultureInvariant,
            MatchTimeout);

        // Per-line unwrapping keeps a leading prohibition even when a marker, heading, or list lead
        // begins the statement. Delimiters adjacent to letters/digits/underscores remain intact.
        text = Regex.Replace(
            text,
            @"(?m)^[ \t]{0,3}(?:(?:[-*+] |\d+[\.\)] )(?=\S))?",
            "", RegexOptions.CultureInvariant, MatchTimeout);
        // Emphasis is unwrapped only when the marker is not glued to a word character, so "**don't
        // use tools**" becomes plain text while snake_case identifiers stay intact.
        text = Regex.Replace(
            text,
            @"(?<![\p{L}\p{N}_*])(?<marker>\*\*|__|\*|_)(?=\S)(?<content>[^\r\n]*?\S)" +
            @"\k<marker>(?![\p{L}\p{N}_*])",
            "${content}", RegexOptions.CultureInvariant, MatchTimeout);

        var dataIntro = Regex.Match(
            text,
            @"(?im)^\s*(?:(?:here (?:is|are)(?: the)?|the)\s+)?" +
            @"(?:pasted (?:text|message|content)|text to (?:review|summarize|translate)|" +
            @"(?:tool|model) (?:output|reply)|quoted (?:text|message)|" +
            @"(?:review|summarize|translate|explain) (?:this|the following)" +
            @"(?: (?:text|message|document|content))?)\s*:",
            RegexOptions.CultureInvariant,
            MatchTimeout);
        // Everything from the first data-intro line onward is dropped, so a prohibition inside
        // pasted material cannot activate.
        return dataIntro.Success ? text[..dataIntro.Index] : text;
    }
}
