/*
 * Classifies an agent pass outcome from error text and tool-result text using source-generated
 * regular expressions that ignore case and culture. ClassifyError tests its patterns in a fixed
 * order: policy wording, then exhaustion, then subscription denial or route failure. A message
 * that matches several patterns therefore gets the earliest kind. IsToolPolicyRefusal applies only
 * the policy pattern to tool output, after excluding marked non-refusal blocks. IsRefusal hands
 * final-answer detection to ModelRefusalDetector, and the other part of this partial class
 * combines these checks into one pass classification.
 */
using System.Text.RegularExpressions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Routing;

// Refusal/failure detection for an agent pass. Classifies a pass outcome from
// its final text (+ error) and from tool-result content.
public static partial class AgentRefusalClassifier
{
    // Content-filter wording in a thrown error / aggregated stream exception.
    [GeneratedRegex(@"content[_\s-]?(?:policy|filter)|safety\s+(?:settings|system|filter)|blocked\s+by\s+(?:safety\s+(?:filter|system|policy|check)|policy)|prohibited\s+content|policy\s+(?:violation|restriction)|computer\s+use\s+has\s+been\s+stopped|browser\s+safety\s+check\s+stopped|with\s+enough\s+confidence\s+to\s+enforce\s+policy|\b(?:model|assistant)\s+(?:refused|declined)\s+(?:this|the)\s+request\b|\bstop_reason\s*:\s*refusal\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PolicyError();

    /// <summary>
    /// Matches timeouts, context-window and token limits, and iteration caps. It is checked after
    /// the policy pattern, so an error that mentions both a timeout and a content filter is classed
    /// as Refused.
    /// </summary>
    [GeneratedRegex(@"timed?\s*out|timeout|time\s+budget|hard\s+timeout|context\s+(?:window|length)|too\s+many\s+tokens|maximum\s+of\s+\d+\s+iterations|exceeded\s+the\s+maximum", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExhaustedError();

    // Transport/auth/provider failures.
    [GeneratedRegex(@"not\s+installed|not\s+authenticated|not\s+(?:logged|signed)\s+in|log\s*in\s+required|sign\s*[- ]?in\s+(?:is\s+)?required|please\s+(?:log|sign)\s*[- ]?in\b|quota\s+(?:exceeded|exhausted|reached)|exceeded\s+(?:your\s+)?(?:current\s+)?quota|insufficient[_\s](?:credit|quota|funds)|\b(?:out\s+of|no\s+remaining)\s+credits?\b|\bcredit\s+balance\b|\bpayment\s+required\b|\bbilling\s+(?:hard\s+limit|issue|problem|required|details)\b|rate[\s_-]?limit|usage\s+limit|\b(?:hit|reached|exceeded)\s+(?:your|the)\s+(?:daily|weekly|monthly)\s+(?:usage\s+)?limit\b|no\s+api\s+key|(?:invalid|missing|incorrect)\s+api\s+key|api\s+key\s+(?:is\s+)?(?:missing|invalid|not\s+(?:set|found|configured|valid))|\bunauthori[sz]ed\b|(?:\bHTTP(?:/[\d.]+)?|\bstatus(?:[\s_]?code)?|\berror|does\s+not\s+indicate\s+success:)\s*[:=]?\s*(?:40[13]|429|5\d\d)\b|\b(?:403\s+forbidden|429\s+too\s+many\s+requests|50[0-4]\s+\(?(?:internal\s+server\s+error|bad\s+gateway|service\s+unavailable|gateway\s+time-?out))\b|\b(?:service|model|provider|server|endpoint|route|lane)\s+(?:is\s+)?(?:currently\s+|temporarily\s+)?unavailable\b|no\s+provider|provider\s+not\s+(?:found|configured|available|registered)|model\s+not\s+found|unknown\s+model|\bExact (?:Policy|Fallback|User|Profile) route [^\r\n]+ is unavailable or unsupported for [\w-]+\.|\bprovider\s+'[^']+'\s+is\s+(?:disabled|not\s+configured)\b|\bcould\s+not\s+launch\b|\bfailed\s+to\s+launch\b|\bCLI\b[^.\n]{0,40}\bcould\s+not\s+be\s+started\b|executable\s+(?:was\s+)?not\s+found|connection\s+(?:was\s+)?(?:refused|reset|timed\s+out|closed|aborted|failed)|(?:no|could\s+not\s+(?:establish|make))\s+(?:a\s+)?connection|network\s+(?:error|failure|is\s+unreachable|unreachable)|SocketException|\bDNS\s+(?:lookup|resolution|error|failure)|name\s+or\s+service\s+not\s+known|no\s+such\s+host|\bECONN(?:REFUSED|RESET|ABORTED)\b|\bENOTFOUND\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RouteError();

    // An organization admin disabled a paid subscription's CLI/agent
    // access. The leading phrase is distinctive enough not to match ordinary
    // authentication or quota wording, while it must stop the fallback chain
    // from retrying the same denied subscription lane.
    [GeneratedRegex(@"\A(?:your|the)\s+(?:organi[sz]ation|administrator|admin)\s+(?:has\s+)?(?:disabled|blocked|revoked)\s+(?:[\p{L}\p{N}_+.-]+\s+){0,12}subscription\s+access(?=\s*(?:[.·:;!]|$)|\s+(?:for|to)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SubscriptionDenied();

    /// <summary>
    /// The text is trimmed because the pattern is anchored with \A, so the denial must open the
    /// text. "Your admin has disabled paid subscription access." matches, while the same sentence
    /// after any other words does not. Up to twelve words may sit between the verb and
    /// "subscription access", which must be followed by punctuation, the end of the text, or "for"
    /// or "to".
    /// </summary>
    public static bool IsSubscriptionDenied(string? text)
        => !string.IsNullOrWhiteSpace(text) && SubscriptionDenied().IsMatch(text.Trim());

    // Policy-refusal check for TOOL-RESULT content. The repeated-call guard's
    // recovery block, safety-guard blocks and configured permission denials are
    // ordinary failures, not refusals.
    public static bool IsToolPolicyRefusal(string? toolResult)
    {
        // Null, empty or whitespace tool output is never treated as a refusal.
        if (string.IsNullOrWhiteSpace(toolResult))
        {
            return false;
        }

        // These exclusions run first, so a result carrying any of these markers returns false even
        // when it also matches the policy pattern. The two substrings are found case-insensitively
        // anywhere in the result.
        if (AgentRepeatedToolCallGuard.IsRecoveryBlock(toolResult)
            || toolResult.Contains("Blocked by safety guard:", StringComparison.OrdinalIgnoreCase)
            || toolResult.Contains("Coding:Permissions:Deny", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the policy pattern applies here; route or exhaustion wording in tool output is not
        // classified by this method.
        return PolicyError().IsMatch(toolResult);
    }

    /// <summary>
    /// Final-answer refusal detection is delegated entirely, so its rules live in
    /// ModelRefusalDetector and not in the patterns above.
    /// </summary>
    public static bool IsRefusal(string? finalText)
        => ModelRefusalDetector.IsRefusal(finalText);

    // Classifies a thrown/surfaced error: policy wording first, then exhaustion,
    // then route/subscription failures; anything else is a plain failure.
    public static AgentLaneOutcomeKind ClassifyError(string? message)
    {
        // A blank message has nothing to match and counts as a plain failure.
        if (string.IsNullOrWhiteSpace(message))
        {
            return AgentLaneOutcomeKind.Failed;
        }

        // Order matters: "output blocked by content filter after timeout" matches the policy
        // pattern first and is Refused, not Exhausted.
        if (PolicyError().IsMatch(message))
        {
            return AgentLaneOutcomeKind.Refused;
        }

        if (ExhaustedError().IsMatch(message))
        {
            return AgentLaneOutcomeKind.Exhausted;
        }

        // RouteError matches anywhere in the message; for example "HTTP 429" or "connection
        // refused" land here. "Connection timed out" never reaches this check, because the
        // exhaustion pattern already matched "timed out" and returned Exhausted.
        if (IsSubscriptionDenied(message) || RouteError().IsMatch(message))
        {
            return AgentLaneOutcomeKind.RouteUnavailable;
        }

        // Text that matches none of the patterns is a plain failure.
        return AgentLaneOutcomeKind.Failed;
    }
}
