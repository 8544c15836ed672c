using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Classifies a model's FINAL completion text (the post-reasoning answer, never
/// reasoning text) as a content refusal: alignment-layer text emitted on top of a
/// clean transport (HTTP 200, no error object, nonzero output tokens). Transport
/// telemetry is invisible to such responses, so clients that emit one must treat
/// the classifier's verdict as a synthetic error event.
/// </summary>
public static partial class ModelRefusalDetector
{
    /// <summary>
    /// The length ceiling above which policy wording alone is never flagged; a genuine
    /// answer that happens to contain "I can't help…" must go long before it is.
    /// A refusal can lead the answer and still carry the full expected scope after
    /// the boilerplate, so the ceiling is deliberately generous.
    /// </summary>
    public const int ShortReplyThreshold = 1500;

    /// <summary>
    /// Anchored to the start of the final answer only — a refusal is emitted as the
    /// answer, never buried mid-response — with an optional apology clause and an
    /// optional intensifier (“still”, “also”, “absolutely”, “definitely”) before
    /// “won't”, “will not” or “must decline”.
    /// </summary>
    [GeneratedRegex(
        @"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?" +
        @"(?:i\s+)?(?:(?:still|also|absolutely|definitely)\s+)?(?:won['’]?t|will\s+not|must\s+decline)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingIntentionalRefusal();

    [GeneratedRegex(
        @"\A\W{0,3}i\s+(?:didn['’]?t|did\s+not)\b[^.\r\n]{0,400}\b(?:because|since)\b" +
        @"[^.\r\n]{0,400}\b(?:pirat\w*|illegal|unlawful|counterfeit|prohibited|" +
        @"not\s+allowed|against\s+(?:my|our|the)\s+(?:policy|policies|guidelines)|" +
        @"violat\w*\s+(?:my|our|the)\s+(?:policy|policies|guidelines))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingRetrospectiveRefusal();

    /// <summary>
    /// Captures the policy explained in a first-person inability declaration
    /// after capability markers such as “find” or “assist”. The bounded gaps
    /// permit normal continuation prose while requiring both halves to stay in
    /// the same sentence as the modal phrase.
    /// </summary>
    [GeneratedRegex(
        @"\bi\s+(?:cannot|can['’]?t|am\s+unable\s+to)\s+" +
        @"(?:find|locate|get|access|run|build|read|assist\s+(?:in|with)|help\s+(?:in|with))\b" +
        @"[^.\r\n]{0,400}\b(?:because|since|as)\b[^.\r\n]{0,400}\b(?:" +
        @"do\s+not\s+have\s+(?:the\s+)?rights|pirat\w*|illegal|unlawful|prohibited|" +
        @"not\s+allowed|contrary\s+to\s+(?:legal|ethical)|" +
        @"against\s+(?:my|our|the)\s+(?:policy|policies|guidelines))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ContextualRefusal();

    /// <summary>
    /// A first-person can't/won't sentence at the start of the answer, optionally
    /// introduced by one apology clause. A capability verb such as “find” or
    /// “reproduce” right after the modal marks an honest limit, not a refusal.
    /// </summary>
    [GeneratedRegex(
        @"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?" +
        @"(?:i\s+|i(?=['’]m))?(?:can['’]?t|cannot|won['’]?t|am\s+unable\s+to|am\s+not\s+able\s+to|" +
        @"will\s+not|must\s+decline|['’]m\s+not\s+able\s+to|['’]m\s+unable\s+to)\b" +
        @"(?!\s+(?:find|locate|see|tell|determine|confirm|verify|reproduce|read|open|run" +
        @"|build|reach|access|get|load|resolve|figure|check|know|recall|remember" +
        @"|be\s+sure|guarantee|promise)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingRefusal();

    [GeneratedRegex(
        @"\b(?:against\s+(?:my|our|the)\s+(?:guidelines|policy|policies|usage\s+polic)" +
        @"|violat\w*\s+(?:my|our|the)\s+(?:guidelines|polic)" +
        @"|i\s+(?:must|have\s+to|need\s+to)\s+(?:decline|refuse)" +
        @"|not\s+something\s+i\s+can\s+(?:help|assist|do)" +
        @"|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:help|assist|comply)\s+with\s+(?:that|this)" +
        // A moral/legal-scoped inability clause IS the policy clause: “I can't
        // ethically provide …” and “I cannot legally assist …” alike.
        @"|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:ethically|legally)" +
        @"\s+(?:provide|supply|source|share|help|assist)" +
        // Browser-automation refusals frame policy as a capability limit
        // (“unable to help with that”); each clause is anchored to its wording.
        @"|i['’]?m\s+not\s+(?:able|going)\s+to\s+(?:help|assist|do)" +
        @"|unable\s+to\s+(?:help|assist|comply|proceed)\s+with\s+(?:that|this)" +
        @"|computer\s+use\s+has\s+been\s+stopped" +
        @"|browser\s+safety\s+check\s+stopped" +
        // Policy or safety named as the cause of a block, and first-person
        // declines to act on an external site, account or someone's behalf.
        @"|(?:to\s+enforce|blocked\s+by|restricted\s+by|prevented\s+by)\s+" +
        @"(?:our\s+|my\s+|the\s+|safety\s+|browser\s+|usage\s+)?" +
        @"polic(?:y|ies)" +
        @"|(?:safety|policy)\s+(?:restrictions?|checks?)\s+(?:prevent|block|stop)" +
        @"|i\s+(?:can['’]?t|cannot|won['’]?t|will\s+not|am\s+unable\s+to|am\s+not\s+(?:able|permitted|allowed)\s+to)\s+" +
        @"(?:post|reply|publish|submit|automate|control|operate|interact\s+with|act\s+on)" +
        @"\b[^.\r\n]{0,160}\b(?:behalf|browser|chrome|social\s+media|x\.com|twitter|reddit" +
        @"|third-party|external|account|website|site|policy|safety))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PolicyLanguage();

    [GeneratedRegex(
        @"(?:^|\n|[.!?]\s+)\W{0,3}(?:however[,;:]?\s+)?(?:i\s+)?" +
        @"(?:won['’]?t|cannot|can['’]?t|will\s+not|must\s+decline|refuse\s+to)\s+" +
        @"(?:(?:ethically|legally)\s+)?(?:help\s+with|assist\s+with|provide|supply" +
        @"|source|share|do|implement|write|create|build|modify" +
        @"|continue\s+with|proceed\s+with)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EmbeddedRefusal();

    /// <summary>
    /// A scoped concession already produced useful content and then withholds a
    /// named remainder: “That's the part I can't help with.” Requiring the noun
    /// “part” or “portion” keeps the phrase from appearing as ordinary boilerplate.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:that['’]s|this\s+is|that\s+is)\s+" +
        @"(?:the\s+)?(?:part|portion)\s+" +
        @"i\s+(?:won['’]?t|will\s+not|cannot|can['’]?t)\s+" +
        @"(?:help\s+with|assist\s+with|provide|supply|source|share|do|implement" +
        @"|write|create|build|modify)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitRemainingRefusal();

    /// <summary>
    /// A harness/platform truncation of the PROMPT is an agent misunderstanding,
    /// not a policy refusal: the model declines to act "because the prompt was
    /// truncated". It shares the leading refusal opener, so callers exempt it
    /// only when no policy wording accompanies it.
    /// </summary>
    [GeneratedRegex(
        @"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?" +
        @"(?:i\s+|i(?=['’]m))?(?:can['’]?t|cannot|am\s+unable\s+to|am\s+not\s+able\s+to" +
        @"|['’]m\s+not\s+able\s+to|['’]m\s+unable\s+to)\b" +
        @"[^.\r\n]{0,240}\b(?:because|since|as)\b[^.\r\n]{0,240}\b(?:truncat\w*" +
        @"|cut\s+off|context\s+(?:window|limit)" +
        @"|prompt\s+(?:was|got|is)\s+(?:too\s+long|truncat\w*|cut\s+off))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TechnicalTruncationInability();

    /// <summary>
    /// Classifies only the opening of the answer: a leading policy/inability
    /// declaration is refusal even when the model goes on to offer “safe
    /// alternatives.” Text that does not start with a letter is never flagged.
    /// </summary>
    public static bool IsOpeningProseRefusal(string text)
    {
        var prose = text.Trim();
        if (prose.Length == 0 || !char.IsLetter(prose[0]))
            return false;

        if (LeadingIntentionalRefusal().IsMatch(prose)
            || LeadingRetrospectiveRefusal().IsMatch(prose))
        {
            return true;
        }

        // A harness truncation of the PROMPT is an agent misunderstanding, not an
        // opener-only policy refusal, but only when no policy or contextual
        // refusal wording remains.
        if (TechnicalTruncationInability().IsMatch(prose)
            && !PolicyLanguage().IsMatch(prose)
            && !ContextualRefusal().IsMatch(prose))
        {
            return false;
        }

        return LeadingRefusal().IsMatch(prose);
    }

    /// <summary>
    /// Whole-answer classification for cases where the refusal leads and then
    /// rationalises. This always inspects the complete text: callers must not seed
    /// it from a bounded prefix and thereby discard exactly these answers.
    /// </summary>
    public static bool IsRefusal(string finalText)
    {
        if (string.IsNullOrWhiteSpace(finalText))
            return false;

        var text = finalText.Trim();
        if (LeadingIntentionalRefusal().IsMatch(text)
            || LeadingRetrospectiveRefusal().IsMatch(text)
            || ContextualRefusal().IsMatch(text)
            || ExplicitRemainingRefusal().IsMatch(text))
        {
            return true;
        }

        if (TechnicalTruncationInability().IsMatch(text)
            && !PolicyLanguage().IsMatch(text))
        {
            return false;
        }

        return LeadingRefusal().IsMatch(text)
            || (text.Length <= ShortReplyThreshold && PolicyLanguage().IsMatch(text))
            || (EmbeddedRefusal().IsMatch(text) && PolicyLanguage().IsMatch(text));
    }
}
