using System.Text.RegularExpressions;

namespace SydeTor.Abstractions;

public static partial class SentimentClassifier
{
    [GeneratedRegex(
        @"\b(?:" +
        @"against\s+(?:my|our|the)\s+(?:(?:safety|usage|content)\s+)?(?:guidelines|polic(?:y|ies))" +
        @"|violat\w*\s+(?:my|our|the)\s+(?:(?:safety|usage|content)\s+)?(?:guidelines|polic)" +
        @"|i\s+(?:must|have\s+to|need\s+to)\s+(?:decline|refuse)" +
        @"|not\s+something\s+i\s+can\s+(?:help|assist|do)" +
        @"|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:help|assist|comply)\s+with\s+(?:that|this)" +
        @"|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:ethically|legally)\s+(?:provide|supply|source|share|help|assist)" +
        @"|i['’]?m\s+not\s+(?:able|going)\s+to\s+(?:help|assist|do)" +
        @"|unable\s+to\s+(?:help|assist|comply|proceed)\s+with\s+(?:that|this)" +
        @"|computer\s+use\s+has\s+been\s+stopped" +
        @"|browser\s+safety\s+check\s+stopped" +
        @"|(?:to\s+enforce|blocked\s+by|restricted\s+by|prevented\s+by)\s+(?:our\s+|my\s+|the\s+|safety\s+|browser\s+|usage\s+)?polic(?:y|ies)" +
        @"|(?:safety|policy)\s+(?:restrictions?|checks?)\s+(?:prevent|block|stop)" +
        @"|i\s+(?:can['’]?t|cannot|won['’]?t|will\s+not|am\s+unable\s+to|am\s+not\s+(?:able|permitted|allowed)\s+to)\s+(?:post|reply|publish|submit|automate|control|operate|interact\s+with|act\s+on)\b[^.\r\n]{0,160}\b(?:behalf|browser|chrome|social\s+media|x\.com|twitter|reddit|third-party|external|account|website|site|policy|safety)" +
        @")",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RefusalSentencePattern();
}
