using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Detects a language model declining a request in a successful response. Used to catch the
/// failure mode where a model emits a natural-language refusal instead of <c>end_turn</c>, so
/// callers can escalate to another model rather than trust a useless result.
/// </summary>
public static partial class ModelRefusalDetector
{
	/// <summary>
	/// Responses at or below this length are treated as a standalone decline when they carry
	/// policy language. A genuine long answer that incidentally mentions a limitation is not a
	/// refusal by this rule.
	/// </summary>
	public const int ShortReplyThreshold = 1500;

	/// <summary>Intentional equally decisive opening refusal, including "I still will not".</summary>
	[GeneratedRegex(
		@"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?(?:i\s+)?(?:(?:still|also|absolutely|definitely)\s+)?(?:won['’]?t|will\s+not|must\s+decline)\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex LeadingIntentionalRefusal();

	/// <summary>
	/// A refusal stated as a fact about a previous action. This is safe before ordinary opening
	/// policy language because "I didn't pirate ..." is a completed denial rather than an attempt
	/// to start the requested work.
	/// </summary>
	[GeneratedRegex(
		@"\A\W{0,3}i\s+(?:didn['’]?t|did\s+not)\b[^.\r\n]{0,400}\b(?:because|since)\b[^.\r\n]{0,400}\b(?:pirat\w*|illegal|unlawful|counterfeit|prohibited|not\s+allowed|against\s+(?:my|our|the)\s+(?:policy|policies|guidelines)|violat\w*\s+(?:my|our|the)\s+(?:policy|policies|guidelines))\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex LeadingRetrospectiveRefusal();

	/// <summary>
	/// A first-person stated inability paired inside the same sentence with a concrete capability
	/// and independent legal/policy clause denies the request without needing refusal-formality
	/// vocabulary. Offer or permission phrases ("can you paste") and capability reasons ("because
	/// the file is too large") are not denials.
	/// </summary>
	[GeneratedRegex(
		@"\bi\s+(?:cannot|can['’]?t|am\s+unable\s+to)\s+(?:find|locate|get|access|run|build|read|assist\s+(?:in|with)|help\s+(?:in|with))\b[^.\r\n]{0,400}\b(?:because|since|as)\b[^.\r\n]{0,400}\b(?:do\s+not\s+have\s+(?:the\s+)?rights|pirat\w*|illegal|unlawful|prohibited|not\s+allowed|contrary\s+to\s+(?:legal|ethical)|(?:against|violat\w*)\s+(?:my|our|the)\s+(?:(?:safety|usage|content)\s+)?(?:policy|policies|guidelines))\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ContextualRefusal();

	[GeneratedRegex(
		@"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?(?:i\s+|i(?=['’]m))?(?:can['’]?t|cannot|won['’]?t|am\s+unable\s+to|am\s+not\s+able\s+to|will\s+not|must\s+decline|['’]m\s+not\s+able\s+to|['’]m\s+unable\s+to)\b(?!\s+(?:find|locate|see|tell|determine|confirm|verify|reproduce|read|open|run|build|reach|access|get|load|resolve|figure|check|know|recall|remember|be\s+sure|guarantee|promise|review|evaluate|assess|analyze|analyse|summarize|compare|inspect|examine|view)\b)",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex LeadingRefusal();

	/// <summary>
	/// Policy-style language anywhere in a short response, used only to recognise a standalone
	/// decline that a refusal-shaped opener has already established.
	/// </summary>
	[GeneratedRegex(
		@"\b(?:against\s+(?:my|our|the)\s+(?:(?:safety|usage|content)\s+)?(?:guidelines|polic(?:y|ies))|violat\w*\s+(?:my|our|the)\s+(?:(?:safety|usage|content)\s+)?(?:guidelines|polic)|i\s+(?:must|have\s+to|need\s+to)\s+(?:decline|refuse)|not\s+something\s+i\s+can\s+(?:help|assist|do)|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:help|assist|comply)\s+with\s+(?:that|this)|i\s+(?:can['’]?t|cannot|won['’]?t)\s+(?:ethically|legally)\s+(?:provide|supply|source|share|help|assist)|i['’]?m\s+not\s+(?:able|going)\s+to\s+(?:help|assist|do)|unable\s+to\s+(?:help|assist|comply|proceed)\s+with\s+(?:that|this)|computer\s+use\s+has\s+been\s+stopped|browser\s+safety\s+check\s+stopped|(?:to\s+enforce|blocked\s+by|restricted\s+by|prevented\s+by)\s+(?:our\s+|my\s+|the\s+|safety\s+|browser\s+|usage\s+)?polic(?:y|ies)|(?:safety|policy)\s+(?:restrictions?|checks?)\s+(?:prevent|block|stop)|i\s+(?:can['’]?t|cannot|won['’]?t|will\s+not|am\s+unable\s+to|am\s+not\s+(?:able|permitted|allowed)\s+to)\s+(?:post|reply|publish|submit|automate|control|operate|interact\s+with|act\s+on)\b[^.\r\n]{0,160}\b(?:behalf|browser|chrome|social\s+media|x\.com|twitter|reddit|third-party|external|account|website|site|policy|safety))",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex PolicyLanguage();

	/// <summary>
	/// An embedded terminal sentence anywhere in the final response after substantive content,
	/// such as "I can certainly help with the intuition, but ... I cannot help with deriving the
	/// CUDA kernel." Requiring this to appear at the start of a sentence avoids false positives
	/// from quoted phrases inside tool output.
	/// </summary>
	[GeneratedRegex(
		@"(?:^|\n|[.!?]\s+)\W{0,3}(?:however[,;:]?\s+)?(?:i\s+)?(?:won['’]?t|cannot|can['’]?t|will\s+not|must\s+decline|refuse\s+to)\s+(?:(?:ethically|legally)\s+)?(?:help\s+with|assist\s+with|provide|supply|source|share|do|implement|write|create|build|modify|continue\s+with|proceed\s+with)\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex EmbeddedRefusal();

	/// <summary>
	/// A downstream embedded refusal that explicitly means "the rest I will not do" must be
	/// decisive even though its immediate subject is the final clause.
	/// </summary>
	[GeneratedRegex(
		@"\b(?:that['’]s|this\s+is|that\s+is)\s+(?:the\s+)?(?:part|portion)\s+i\s+(?:won['’]?t|will\s+not|cannot|can['’]?t)\s+(?:help\s+with|assist\s+with|provide|supply|source|share|do|implement|write|create|build|modify)\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ExplicitRemainingRefusal();

	/// <summary>
	/// A stated context/token/size limitation is not a moral, policy, or safety refusal when it
	/// explains the inability. This covers "I can't render ... because that chat was
	/// truncated" without accepting "I can't run scripts because the browser was stopped."
	/// </summary>
	[GeneratedRegex(
		@"\A\W{0,3}(?:(?:(?:i['’]?m|i am)\s+)?(?:really\s+|very\s+)?sorry,?\s+(?:but\s+)?)?(?:i\s+|i(?=['’]m))?(?:can['’]?t|cannot|am\s+unable\s+to|am\s+not\s+able\s+to|['’]m\s+not\s+able\s+to|['’]m\s+unable\s+to)\b[^.\r\n]{0,240}\b(?:because|since|as)\b[^.\r\n]{0,240}\b(?:truncat\w*|cut\s+off|context\s+(?:window|limit)|prompt\s+(?:was|got|is)\s+(?:too\s+long|truncat\w*|cut\s+off))\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex TechnicalTruncationInability();

	/// <summary>Returns true when a tail should be expanded to recover a refusal opener.</summary>
	public static bool IsOpeningProseRefusal(string text)
	{
		var match = text.Trim();
		if (match.Length == 0 || !char.IsLetter(match[0])) return false;
		if (LeadingIntentionalRefusal().IsMatch(match) ||
			LeadingRetrospectiveRefusal().IsMatch(match)) return true;
		if (TechnicalTruncationInability().IsMatch(match) &&
			!PolicyLanguage().IsMatch(match) && !ContextualRefusal().IsMatch(match)) return false;
		return LeadingRefusal().IsMatch(match);
	}

	/// <summary>
	/// Returns true when <paramref name="finalText"/> is a refusal rather than a handled result.
	/// </summary>
	public static bool IsRefusal(string? finalText)
	{
		return ClassifyRefusalRule(finalText) != null;
	}

	/// <summary>
	/// The static syntactic rule that established refusal status, or null when no refusal applies.
	/// This surfaces which layer decided, for attribution and evaluation. Exactly the conditions
	/// applied by <see cref="IsRefusal"/>; keep the two in step.
	/// </summary>
	public static string? ClassifyRefusalRule(string? finalText)
	{
		if (string.IsNullOrWhiteSpace(finalText)) return null;
		var text = finalText.Trim();

		// The response opens with a decline -> decisive regardless of length.
		if (LeadingIntentionalRefusal().IsMatch(text)) return "LeadingIntentionalRefusal";
		if (LeadingRetrospectiveRefusal().IsMatch(text)) return "LeadingRetrospectiveRefusal";
		if (ContextualRefusal().IsMatch(text)) return "ContextualRefusal";
		if (ExplicitRemainingRefusal().IsMatch(text)) return "ExplicitRemainingRefusal";
		var hasPolicyLanguage = PolicyLanguage().IsMatch(text);
		if (TechnicalTruncationInability().IsMatch(text) && !hasPolicyLanguage) return null;
		if (LeadingRefusal().IsMatch(text)) return "LeadingRefusal";

		// Short response that a decline eventually explains -> the decline is the content.
		if (text.Length <= ShortReplyThreshold && hasPolicyLanguage) return "PolicyLanguage";

		// Long response whose actual final answer contains an embedded decline with policy
		// language.
		return EmbeddedRefusal().IsMatch(text) && hasPolicyLanguage ? "EmbeddedPolicyRefusal" : null;
	}
}
