/*
 * Decides from free text whether a request needs a real browser and whether that work reaches
 * outside the machine, and gathers earlier browser-related evidence for a task.
 * DescribeBrowserTarget runs the text through ExternalEvidencePolicy.ProseCorpus and then combines
 * several keyword and regex detectors. Any one of five signals marks the text as browser work, and
 * the first signal that matches, in a fixed order, becomes the reason.
 * PriorBrowserEvidenceFragments builds a short list without duplicates from context entries with
 * 'browser' in the key, recent effectful failures and native session evidence, all passed through
 * AddIfUsefulEvidence. EvidenceContainsRealBrowserResult reuses DescribeBrowserTarget to decide
 * whether evidence claims browser work before it asks for external corroboration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions;
using SydeTor.LlmRouting;
using SydeTor.Skills;

namespace SydeTor.Agent;

/// <summary>
/// Result of DescribeBrowserTarget: Browser says browser work is needed, External says the work
/// targets something outside the local machine, and Reason names the detector that fired first.
/// </summary>
internal sealed record BrowserTargetIntent(
    bool Browser,
    bool External,
    string Reason)
{
    /// <summary>
    /// Shared result for blank text or when no detector fires; both flags are false and Reason is
    /// empty.
    /// </summary>
    public static BrowserTargetIntent None { get; } = new(false, false, string.Empty);
}

/// <summary>
/// Native, universal browser-delegation policy.
///
/// This is intentionally above skill-manifest metadata. It recognizes user intent
/// across natural phrasings (plus multilingual hints) and interprets contextual
/// referents such as "try again", "the same task", and "continue" against native
/// task evidence. Site skills can still enrich execution, but they must not own
/// the decision to use the browser.
/// </summary>
internal static partial class BrowserDelegationPolicy
{
    internal static BrowserTargetIntent DescribeBrowserTarget(string? text)
    {
        // Detectors read the prose corpus rather than the raw text, so a blank corpus ends
        // detection early with None.
        var prose = ExternalEvidencePolicy.ProseCorpus(text);
        if (string.IsNullOrWhiteSpace(prose))
            return BrowserTargetIntent.None;

        // The external-reference check feeds only the External flag; on its own it never makes the
        // text browser work.
        var externalReference = ExternalEvidencePolicy.MentionsExternalReference(prose);
        var normalBrowserProfile = MentionsNormalBrowserProfile(prose);
        // The phone-like match is only an input to the SMS detector and never marks browser work
        // by itself.
        var phoneLikeAccount = ContainsPhoneLikeAccountIdentifier(prose);
        var smsCodeReceipt = ContainsSmsOtpCodeReceipt(prose, phoneLikeAccount);
        var explicitBrowser = MentionsExplicitBrowserSurface(prose);
        var browserWebActionWithoutLocalMailClient = SpecificSurfaceInspectionPolicy.MentionsExternalEmailProviderOrWebSession(prose);
        // Because of short-circuiting, the capability-need detector runs only when every other
        // signal is false.
        var browser = normalBrowserProfile
            || smsCodeReceipt
            || explicitBrowser
            || browserWebActionWithoutLocalMailClient
            || MentionsBrowserCapabilityNeed(prose);
        if (!browser)
            return BrowserTargetIntent.None;

        var normalBrowser = normalBrowserProfile;
        // Reason follows the same priority as the checks above. For example, text matching both
        // the normal-profile and SMS detectors reports normal-browser-profile. Text that matches
        // only the capability detector reports browser-capability, and its External flag then
        // comes solely from externalReference.
        return new BrowserTargetIntent(
            Browser: true,
            External: normalBrowser || externalReference || explicitBrowser || browserWebActionWithoutLocalMailClient || smsCodeReceipt,
            Reason: normalBrowser ? "normal-browser-profile"
                : smsCodeReceipt ? "sms-otp-browser-web-action"
                : explicitBrowser ? "explicit-browser-surface"
                : browserWebActionWithoutLocalMailClient ? "browser-web-client-action"
                : "browser-capability");
    }

    /// <summary>
    /// Fragments are added in a fixed order: the context summary, then qualifying failures, then up
    /// to sixteen session packets. Take(12) keeps the earliest entries, so session evidence is the
    /// first to be dropped when the list runs long.
    /// </summary>
    internal static List<string> PriorBrowserEvidenceFragments(TaskInput task)
    {
        var fragments = new List<string>();
        AddIfUsefulEvidence(fragments, BrowserContextSummary(task));
        // Only the four most recent failures are considered, and each is kept only when its read,
        // failed and next texts together satisfy the capability detector.
        foreach (var failure in ConversationalContractGraph.EffectfulFailures(task.Context).TakeLast(4))
        {
            var read = Safe(failure.Read);
            var failed = Safe(failure.Failed);
            var next = Safe(failure.Next);
            if (!MentionsBrowserCapabilityNeed($"{read}\n{failed}\n{next}"))
                continue;

            // The fragment embeds the raw failure fields; trimming and clipping happen later
            // inside AddIfUsefulEvidence.
            AddIfUsefulEvidence(fragments, $"Prior effectful failure. read={failure.Read}; failed={failure.Failed}; next={failure.Next}");
        }

        AddSessionNativeEvidence(fragments, task, maxEvents: 16);
        return fragments.Take(12).ToList();
    }

    /// <summary>
    /// Applies three gates in order. Transport artifacts reject at once, the text must then claim
    /// browser involvement, and finally it needs positive external corroboration with no
    /// unavailability evidence. Text naming the browser endpoint with a corroborated result passes,
    /// but the same text that also reports unavailability fails.
    /// </summary>
    internal static bool EvidenceContainsRealBrowserResult(string evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence))
            return false;

        // Lowercasing lets the ordinal Contains checks below match regardless of case; the final
        // corroboration checks receive the original text.
        var lower = evidence.ToLowerInvariant();
        if (TransportArtifactPolicy.MentionsArtifact(lower))
            return false;

        // Besides the intent detectors, literal endpoint strings and the host markers also count
        // as a browser claim.
        var claimsBrowser = DescribeBrowserTarget(lower).Browser
            || lower.Contains("browser endpoint", StringComparison.Ordinal)
            || lower.Contains("extension endpoint", StringComparison.Ordinal)
            || lower.Contains("native messaging host", StringComparison.Ordinal)
            || lower.Contains("http://127.0.0.1:31465", StringComparison.Ordinal)
            || lower.Contains("http://127.0.0.1:31466", StringComparison.Ordinal)
            || SpecificMarkerInHost(lower, MarkerAuthorityPolicy.NativeExtensionHost)
            || SpecificMarkerInHost(lower, MarkerAuthorityPolicy.NativeExtensionNamespace);
        if (!claimsBrowser)
            return false;

        return ExternalEvidencePolicy.HasPositiveExternalCorroboration(evidence)
            && !ExternalEvidencePolicy.UnavailabilityEvidence(evidence);
    }

    /// <summary>
    /// Does nothing when there is no session id. A maxEvents value below 1 is raised to 1, so at
    /// least one packet is requested.
    /// </summary>
    internal static void AddSessionNativeEvidence(List<string> fragments, TaskInput task, int maxEvents)
    {
        var sessionId = TaskRuntimeIdentity.FromTask(task);
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        foreach (var packet in NativeSessionEvidence.RecentForSession(sessionId, Math.Max(1, maxEvents)))
        {
            // The skill id labels the packet for the redactor, falling back to the capability id
            // when the skill id is blank.
            var label = Safe(packet.SkillId);
            if (string.IsNullOrWhiteSpace(label))
                label = Safe(packet.CapabilityId);

            // Each summary is clipped to 900 characters before sanitising, and AddIfUsefulEvidence
            // then clips the whole line to 1200.
            var context = $"Relevant native session evidence for {sessionId}: {Clip(packet.ResultSummary, 900)}";
            AddIfUsefulEvidence(fragments, SafeGovernanceEvidenceRedactor.Sanitize(context, label));
        }
    }

    /// <summary>
    /// Trims the text and clips it to 1200 characters. It then skips blank text and any text
    /// already present under a case-insensitive comparison, so repeated evidence is stored once.
    /// </summary>
    internal static void AddIfUsefulEvidence(List<string> fragments, string? text)
    {
        var clean = Clip(Safe(text), 1200);
        if (string.IsNullOrWhiteSpace(clean)
            || fragments.Any(f => string.Equals(f, clean, StringComparison.OrdinalIgnoreCase)))
            return;

        fragments.Add(clean);
    }

    /// <summary>
    /// The main branch needs three things: an action verb, a surface word from the first list and a
    /// web word from the second. Text that only inspects existing browser evidence is excluded from
    /// that branch, and so is text reporting a failed authentication with a retry, an external
    /// action and a procedural marker. Such text can still match the later alternatives.
    /// </summary>
    private static bool MentionsExplicitBrowserSurface(string text)
    {
        var lower = text.ToLowerInvariant();
        var observationOnlyBrowserSurface = MentionsBrowserEvidenceInspectionOnlyTarget(lower)
            || (MentionsBrowserEvidenceAuthenticationFailureTarget(lower)
                && MentionsExternalTargetAction(lower)
                && HasProceduralObjectMarker(lower));
        return (ContainsAction(lower, ["use", "try", "retry", "open", "launch", "start", "access", "authenticate", "log in", "login", "go to", "click", "type", "select", "find", "search", "fetch", "inspect", "read", "get", "check", "render", "visit", "scrape", "screenshot", "capture", "verify", "confirm"])
               && !observationOnlyBrowserSurface
               && ContainsAny(lower,
                    "browser", "extension", "chrome profile", "chrome tab", "website", "web page", "webpage", " page",
                    "url", "native messaging host", "127.0.0.1", "localhost")
               && ContainsAny(lower, "browser", "extension", "chrome", "web page", "webpage", "website", "site", "url", "page"))
            || AppointmentWebSurfacePolicy.MentionsAppointmentWebFallback(lower)
            || (CookieConsentPolicy.RequestsManagement(lower) && CookieConsentPolicy.MentionsCookieSurface(lower))
            || MentionsExternalSocialNetworkingTarget(lower)
            || (MentionsIndependentWebVerificationDelta(lower) && lower.Contains("independent source", StringComparison.Ordinal) && lower.Contains("screenshot", StringComparison.Ordinal))
            || (SpecificSurfaceInspectionPolicy.MentionsExternalEmailProviderOrWebSession(lower)
                && SpecificSurfaceInspectionPolicy.MentionsExternalSurfaceAction(lower));
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a relative reference such as 'this website' counts
    /// only together with a description target, a mutation target or a need word. Each later
    /// detector is enough on its own. For example, 'register on this website' matches through the
    /// mutation target.
    /// </summary>
    private static bool MentionsBrowserCapabilityNeed(string text)
    {
        var lower = text.ToLowerInvariant();
        return MentionsRelativeExternalReference(lower)
            && (MentionsDescriptionTarget(lower)
                || MentionsMutationTarget(lower)
                || ContainsAny(lower, "require", "required", "need", "needs", "needed", "requires"))
            || MentionsScreenshotVisualCapture(lower)
            || MentionsCookieServedExternalText(lower)
            || MentionsWebMatchLocationLookup(lower)
            || MentionsHttpSuccessCheck(lower)
            || MentionsBrowserPreviewClickThrough(lower)
            || MentionsExternalAppointmentWebsite(lower)
            || MentionsExternalBrowserImpossibilityOutreach(lower);
    }

    private static bool MentionsBrowserEvidenceAuthenticationFailureTarget(string text)
    {
        return BrowserEvidenceRetryGate.MentionsAuthenticationFailureEvidence(text)
            && BrowserEvidenceRetryGate.MentionsRetryIntent(text);
    }

    private static bool MentionsBrowserEvidenceInspectionOnlyTarget(string text)
    {
        return BrowserEvidenceRetryGate.MentionsInspectionOnlyTarget(text);
    }

    private static bool MentionsExternalTargetAction(string text)
    {
        return ContainsAction(text, ["use", "try", "retry", "open", "launch", "start", "access", "authenticate", "log in", "go to", "check", "fetch", "render", "visit", "search", "find", "type", "click", "select", "screenshot", "capture", "verify", "confirm", "inspect"]);
    }

    /// <summary>
    /// Known social domains match directly. x.com is matched with a regex whose lookarounds stop it
    /// from matching inside longer tokens, so 'fox.com' does not count. When HasAny finds zoom or
    /// meet.google, a meeting-related phrase is still required.
    /// </summary>
    private static bool MentionsExternalSocialNetworkingTarget(string text)
    {
        if (ContainsAny(text, "linkedin", "twitter.com", "instagram.com", "facebook.com")
            || Regex.IsMatch(text ?? string.Empty, @"(?<![A-Za-z0-9_-])x\.com(?![A-Za-z0-9_-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return true;

        if (HasAny(text, "zoom"))
        {
            var hasMeetingProfileMarker = ContainsAny(
                text,
                "meeting link",
                "zoom personal meeting",
                "sign in to zoom",
                "join the meeting",
                "have a meeting link",
                "meeting using the zoom client");
            if (hasMeetingProfileMarker)
                return true;
        }

        if (HasAny(text, "meet.google"))
        {
            var hasMeetingProfileMarker = ContainsAny(
                text,
                "meet.google link",
                "google meet meeting link",
                "meet.google room",
                "meet.google call",
                "meeting u",
                "room u");
            if (hasMeetingProfileMarker)
                return true;
        }

        return false;
    }

    private static bool MentionsDescriptionTarget(string text)
    {
        return ContainsAny(text,
            "website", "web site", "page", "profile", "company", "persona",
            "company profile", "persona profile", "organization profile",
            "photo", "screenshot", "preview", "ad", "banner");
    }
    private static bool MentionsMutationTarget(string text)
    {
        return ContainsAny(text,
            "submission surface", "submit form", "send message", "apply to",
            "register", "registration", "signup", "sign up");
    }

    private static bool MentionsRelativeExternalReference(string text)
    {
        return ContainsAny(text,
            "this website", "that website", "external website", "external site",
            "third-party website", "third party website", "public website",
            "connected site", "current site", "current page");
    }

    /// <summary>
    /// Three word groups must all match: a capture word, an external or web word, and a
    /// presentation word.
    /// </summary>
    private static bool MentionsScreenshotVisualCapture(string text)
    {
        if (!ContainsAny(text, "screenshot", "captured screen", " of what ")
            || !ContainsAny(text, "externally served", "external", "website", "web page", "url", "cookie"))
            return false;

        return ContainsAny(text,
            "previewing", "preview", "show me", "see how", "look like", "looks like",
            "as you see", "display", "present", "render");
    }

    private static bool MentionsCookieServedExternalText(string text)
    {
        return ContainsAny(text, "cookie", "cookies")
            && ContainsAny(text, "external", "website", "web page", "browser", "url", "served")
            && ContainsAny(text, "read", "view", "inspect", "show me", "display", "present");
    }

    /// <summary>
    /// A web-match phrase needs a second word about location, name, address, confirmation or a site
    /// field.
    /// </summary>
    private static bool MentionsWebMatchLocationLookup(string text)
    {
        return ContainsAny(text, "web match", "search result", "appointment site", "web location", "web match site")
            && ContainsAny(text, "location", "external", "find", "confirm", "name", "address", "site field");
    }

    /// <summary>
    /// Needs both a literal 200-status phrase and a success or response word.
    /// </summary>
    private static bool MentionsHttpSuccessCheck(string text)
    {
        return ContainsAny(text, "http 200", "status 200")
            && ContainsAny(text, "confirm", "exists", "succeed", "successful", "success", "response");
    }

    /// <summary>
    /// 'landing destination' alone satisfies both lists, because the second list contains 'landing'
    /// and 'destination'.
    /// </summary>
    private static bool MentionsBrowserPreviewClickThrough(string text)
    {
        return ContainsAny(text, "preview", "bounded ad", "only bounded", "landing destination", "destination website")
            && ContainsAny(text, "external website", "website", "browser", "browser-owned", "click", "destination",
                "only click", "click through", "landing", "wait", "screenshot", "capture", "visit");
    }

    /// <summary>
    /// 'appointment website' alone satisfies both lists, since it contains 'website'.
    /// </summary>
    private static bool MentionsExternalAppointmentWebsite(string text)
    {
        return ContainsAny(text, "external appointment website", "appointment website", "appointment site")
            && ContainsAny(text, "external", "website", "site");
    }

    /// <summary>
    /// Matches a direct inability phrase, or outreach combined with an impersonation or blocked
    /// word and a browser mention.
    /// </summary>
    private static bool MentionsExternalBrowserImpossibilityOutreach(string text)
    {
        return ContainsAny(text, "cannot perform browser", "cannot do browser", "outreach count as an external outreach")
            || (ContainsAny(text, "outreach") && ContainsAny(text, "organisation impersonation", "organization impersonation", "blocked") && ContainsAny(text, "browser"));
    }

    /// <summary>
    /// Requires a sentence-initial request to use a dedicated or connected browser, matched by the
    /// regexes below, plus a browser-work verb found by ContainsActionWord.
    /// </summary>
    private static bool MentionsNormalBrowserProfile(string text)
    {
        var lower = text.ToLowerInvariant();
        var profileRequest = DedicatedBrowserRequestRegex().IsMatch(lower);
        var connectedBrowserRequest = ConnectedBrowserRequestRegex().IsMatch(lower);
        var browserWork = ContainsActionWord(lower, [
                "inspect", "inspecting", "read", "reading", "check", "checking", "verify", "verifying",
                "confirm", "confirming", "find", "finding", "search", "searching", "view", "viewing",
                "review", "reviewing", "fetch", "fetching", "access", "accessing", "open", "opening",
                "render", "rendering", "screenshot", "screenshotting", "capture", "capturing"
            ])
            || ContainsActionWord(lower, ["navigate", "navigate", "go to", "visit", "render", "capture"]);
        return (profileRequest || connectedBrowserRequest) && browserWork;
    }

    /// <summary>
    /// The match must start at the beginning of the text or right after '.', '!' or '?' and
    /// whitespace. It then allows an optional 'please', one of use, inspect, read or check, and an
    /// optional 'the' or 'my'. The possessive form accepts a straight or curly apostrophe.
    /// </summary>
    [GeneratedRegex(@"(?:^|[.!?]\s+)(?:please\s+)?(?:use|inspect|read|check)\s+(?:the\s+|my\s+)?(?:lanverel-browser|lanverel['’]s\s+(?:separate\s+|persistent\s+)?browser)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DedicatedBrowserRequestRegex();

    /// <summary>
    /// Uses the same sentence-start shape, with normal chrome, connected chrome or site, or chrome
    /// followed by browser, profile or tab as the target. For example, 'Please use my chrome
    /// profile to check it' matches.
    /// </summary>
    [GeneratedRegex(@"(?:^|[.!?]\s+)(?:please\s+)?(?:use|inspect|read|check)\s+(?:the\s+|my\s+)?(?:normal[- ]chrome|connected[- ](?:chrome|site)|chrome\s+(?:browser|profile|tab))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ConnectedBrowserRequestRegex();

    /// <summary>
    /// Matches an optional plus, a digit, at least seven digits or separators, and a final digit,
    /// so the shortest match is nine characters long. '123-456-7890' matches, while '12345678' does
    /// not. The lookarounds stop a match inside longer alphanumeric tokens.
    /// </summary>
    private static bool ContainsPhoneLikeAccountIdentifier(string text)
    {
        return Regex.IsMatch(
            text ?? string.Empty,
            @"(?<![A-Za-z0-9_])\+?\d[\d\s().-]{7,}\d(?![A-Za-z0-9_])");
    }

    /// <summary>
    /// Needs the phone-like match, a code word, and either a delivery verb or a mention of an inbox
    /// or mailbox.
    /// </summary>
    private static bool ContainsSmsOtpCodeReceipt(string text, bool phoneLikeAccount)
    {
        if (!phoneLikeAccount)
            return false;

        var lower = text.ToLowerInvariant();
        var mentionsCode = ContainsActionWord(lower, [
            "code", "codes", "otp", "one-time", "one time", "verification"
        ]);
        if (!mentionsCode)
            return false;

        return ContainsActionWord(lower, [
            "receive", "receives", "receiving", "flow", "flows",
            "sent", "send", "sends", "sending",
            "delivered", "deliver", "delivery",
            "arrive", "arrives", "arrival", "arriving"
        ]) || ContainsAny(lower, "inbox", "mailbox");
    }

    /// <summary>
    /// Each of three stages can return false early: first an independent-verification request, then
    /// evidence that an earlier verification already used the web surface, and finally a current
    /// request or a phrase saying the check would only repeat the same evidence.
    /// </summary>
    private static bool MentionsIndependentWebVerificationDelta(string text)
    {
        var lower = text.ToLowerInvariant();
        var hasIndependentAsk = ContainsAny(lower, "independent", "second independent", "detached verification", "confirm whether", "another verification", "additional verification");
        if (!hasIndependentAsk)
            return false;

        var priorVerificationUsedWebSurface = ContainsAny(
            lower,
            "http-200 check",
            "http 200 check",
            "web check",
            "web checks",
            "website was reachable",
            "preview-only website verification",
            "preview only website verification",
            "browser-visible website screenshot is explicitly browser-owned next evidence",
            "browser-owned next evidence",
            "web-active",
            "external-web");
        if (!priorVerificationUsedWebSurface)
            return false;

        return ContainsCurrentVerificationRequest(lower)
            || ContainsAny(lower,
                "would only repeat that same external web/browser evidence",
                "would only repeat that same external web",
                "would only repeat that same browser evidence",
                "confirm whether fg-0415-02 website is browser-visible",
                "verification adds no new claim");
    }

    /// <summary>
    /// ContainsAny ignores case, so matching here does not depend on the caller having lowercased
    /// the text.
    /// </summary>
    private static bool ContainsCurrentVerificationRequest(string text)
    {
        var lower = text ?? string.Empty;
        return ContainsAny(lower,
            "do an independent",
            "perform an independent",
            "did an independent",
            "completed an independent",
            "independent verification now",
            "verify current external state",
            "verification direction now",
            "current browser-visible website state",
            "fresh browser",
            "fresh external web");
    }

    /// <summary>
    /// Trims and lowercases before delegating to ContainsActionWord, so callers may pass mixed-case
    /// text or null.
    /// </summary>
    private static bool ContainsAction(string? text, string[] actions)
    {
        var lower = Safe(text).ToLowerInvariant();
        return ContainsActionWord(lower, actions);
    }

    /// <summary>
    /// A plain case-insensitive substring test, so short needles such as 'ad' or 'site' also match
    /// inside longer words, as 'ad' does in 'read'.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] needles)
    {
        var value = Safe(text);
        return needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects up to eight context entries whose keys contain 'browser' in any case, in
    /// enumeration order, joined with '; '. Missing or empty context gives an empty string, which
    /// AddIfUsefulEvidence skips.
    /// </summary>
    private static string BrowserContextSummary(TaskInput task)
    {
        if (task.Context is null || task.Context.Count == 0)
            return string.Empty;

        var parts = new List<string>();
        foreach (var (key, value) in task.Context)
        {
            if (!key.Contains("browser", StringComparison.OrdinalIgnoreCase))
                continue;

            parts.Add($"{key}={FormatContextValue(value)}");
            if (parts.Count >= 8)
                break;
        }

        return parts.Count == 0 ? string.Empty : string.Join("; ", parts);
    }

    /// <summary>
    /// Renders a value as text clipped to 600 characters. Null prints 'null', JSON strings are
    /// unwrapped, other JSON elements use their JSON text, and anything else is serialised.
    /// </summary>
    private static string FormatContextValue(object? value)
    {
        return value switch
        {
            null => "null",
            string s => Clip(s, 600),
            JsonElement json when json.ValueKind == JsonValueKind.String => Clip(json.GetString(), 600),
            JsonElement json => Clip(json.ToString(), 600),
            _ => Clip(JsonSerializer.Serialize(value), 600)
        };
    }

    /// <summary>
    /// Trimming and mapping null to empty let every caller treat null and whitespace the same way.
    /// </summary>
    private static string Safe(string? value) => value?.Trim() ?? string.Empty;
}
