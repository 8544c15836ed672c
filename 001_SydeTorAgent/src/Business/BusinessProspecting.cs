/*
 * Turns reviewed public source text into prospecting material: a business summary, up to four
 * audience hypotheses, contact routes, named role holders and an outreach draft. Summary and
 * audience evidence quotes must appear in a supplied source, either by verbatim containment or as
 * a contiguous span cut from website text. Each kept item carries BusinessProspectingEvidence with
 * the source id, reference, quote and observation time. Model suggestions pass through
 * ValidateSuggestion and CitedRoutes, which drop anything not backed by observed sources. All
 * methods are stateless; the read-only word sets used by ObservedAudienceSpans are the only shared
 * state.
 */
using System.Runtime.CompilerServices;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using SydeTor.Agent.Marketing;

namespace SydeTor.Agent.Business;

/// <summary>
/// Static helpers whose constants cap how many audiences survive and how long a quote may be before
/// Draft falls back to generic wording.
/// </summary>
public static class BusinessProspectingPolicy
{
    /// <summary>
    /// Applies to extracted and suggested audiences alike: Audiences stops collecting at this count
    /// and ValidateSuggestion rejects any suggestion with more.
    /// </summary>
    public const int MaximumAudiences = 4;
    /// <summary>
    /// A longer first-fact quote makes Draft use the generic opening sentence instead of quoting
    /// the website.
    /// </summary>
    public const int CustomerFactQuoteLimit = 240;
    /// <summary>
    /// A longer offer makes Draft omit the offer sentence entirely rather than truncate it.
    /// </summary>
    public const int CustomerOfferQuoteLimit = 360;
    public const string AudienceEvidenceRequiredMessage =
        "The public source does not identify a supported customer role or business type. "
        + "Enter your intended customers before confirming research; no audience was guessed.";
    public static BusinessObservedSummary Summary(
        IReadOnlyList<BusinessCustomerPlanSource> sources,
        DateTimeOffset now)
    {
        // Source priority is website, then brief, then any source with a nonblank quote, keeping
        // list order within each step.
        var website = sources.FirstOrDefault(x => x.Id == "website" && !string.IsNullOrWhiteSpace(x.Quote));
        var brief = website ?? sources.FirstOrDefault(x => x.Id == "brief" && !string.IsNullOrWhiteSpace(x.Quote))
            ?? sources.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Quote));
        // The quote is cut to 1200 characters and trimmed, and the evidence records that same
        // excerpt, not the full source text.
        if (brief is not null) return new(Excerpt(brief.Quote!, 1200), [Evidence(brief, Excerpt(brief.Quote!, 1200), now)]);
        // With no nonblank source the summary is a placeholder and carries no evidence.
        return new("Business information is not yet available.", []);
    }

    public static BusinessAudienceHypothesis[] Audiences(
        BusinessCustomerDraft draft,
        IReadOnlyList<BusinessCustomerPlanSource> sources,
        DateTimeOffset now)
    {
        // A draft audience is added first, so it holds slot zero and stops website spans with the
        // same label (ignoring case) from duplicating it.
        var hypotheses = new List<BusinessAudienceHypothesis>();
        // Preserve an explicit founder-selected audience, but do not invent another one.
        if (!string.IsNullOrWhiteSpace(draft.Audience) && draft.Audience.Length <= 100)
        {
            // Containment is ordinal and case-sensitive and may match any source, not only the
            // website; if no source contains the text, the draft audience is dropped without
            // error.
            var draftSource = sources.FirstOrDefault(x => x.Quote?.Contains(draft.Audience, StringComparison.Ordinal) == true);
            if (draftSource is not null)
            {
                // When the draft has no fit phrases, the audience text itself becomes the single
                // fit phrase.
                hypotheses.Add(Hypothesis(draft.Audience, draft.Audience,
                    draft.FitPhrases.Length == 0 ? [draft.Audience] : draft.FitPhrases,
                    draftSource, draft.Audience, now));
            }
        }
        // Only website sources are mined for spans; brief and other sources serve only to confirm
        // a draft audience.
        foreach (var source in sources.Where(x => x.Id == "website" && x.Quote is not null))
        {
            foreach (var audience in ObservedAudienceSpans(source.Quote!))
            {
                // Labels are compared ignoring case, so "Dental Clinics" is skipped after "dental
                // clinics" was kept.
                if (audience.Length < 3 || audience.Length > 100 || hypotheses.Any(x =>
                        x.Label.Equals(audience, StringComparison.OrdinalIgnoreCase))) continue;
                hypotheses.Add(Hypothesis(audience, audience, [audience], source, audience, now));
                // Both loops stop as soon as the cap is reached, so later spans and sources are
                // never scanned.
                if (hypotheses.Count == MaximumAudiences) break;
            }
            if (hypotheses.Count == MaximumAudiences) break;
        }
        return hypotheses.Take(MaximumAudiences).ToArray();
    }

    /// <summary>
    /// Extracts an exact contiguous occupation or organization-type descriptor from the source.
    /// The head noun defines the boundary, so other webpage content is never treated as evidence.
    /// </summary>
    private static IEnumerable<string> ObservedAudienceSpans(string text)
    {
        // A word starts with a letter and may be joined by hyphens or apostrophes, so
        // "co-founders" is one word; punctuation never forms part of a word.
        var words = Regex.Matches(text,
                @"\b[\p{L}][\p{L}\p{N}]*(?:[-'][\p{L}][\p{L}\p{N}]*)*\b")
            .Cast<Match>().ToArray();
        for (var index = 0; index < words.Length; index++)
        {
            // Spans are anchored on a head noun and grow only leftward from it.
            if (!AudienceHeads.Contains(words[index].Value)) continue;
            // A head that can also modify, such as "clinic" in "clinic owners", is skipped when a
            // head follows on the same line, so the following head yields the longer span.
            if (AudienceHeadModifiers.Contains(words[index].Value)
                && index + 1 < words.Length
                && AudienceHeads.Contains(words[index + 1].Value)
                && PhraseGap(text.AsSpan(
                    words[index].Index + words[index].Length,
                    words[index + 1].Index - words[index].Index - words[index].Length)))
            {
                continue;
            }
            // Walks left over at most five earlier words, stopping at a boundary word, at a head
            // that cannot act as a modifier, or at a gap holding punctuation or a line break. For
            // "We help small dental clinic owners grow", the head "owners" extends through clinic,
            // dental and small, then stops at "help".
            var start = index;
            while (start > 0 && index - start < 5)
            {
                var word = words[start - 1];
                var gap = text.AsSpan(
                    word.Index + word.Length,
                    words[start].Index - word.Index - word.Length);
                if (AudienceBoundaries.Contains(word.Value)
                    || (AudienceHeads.Contains(word.Value) && !AudienceHeadModifiers.Contains(word.Value))
                    || !PhraseGap(gap)) break;
                start--;
            }
            // Generic heads need a specific modifier: "small business" is kept, while "your
            // business" (stopped at "your") and "existing teams" (modifier stripped) yield
            // nothing.
            if (GeneralAudienceHeads.Contains(words[index].Value))
            {
                while (start < index && GeneralAudienceModifiers.Contains(words[start].Value)) start++;
                if (start == index || words.Skip(start).Take(index - start)
                    .All(x => GeneralAudienceModifiers.Contains(x.Value)))
                    continue;
            }
            // Drops spans like "password managers" or "AI workers", where any word before the head
            // is a non-audience modifier.
            if (words[index].Value.ToLowerInvariant() is ("manager" or "managers" or "worker" or "workers")
                && words.Skip(start).Take(index - start).Any(x => NonAudienceModifiers.Contains(x.Value)))
                continue;
            // The span is cut from the original text, keeping its casing and inner spacing.
            var audience = text.Substring(words[start].Index,
                words[index].Index + words[index].Length - words[start].Index);
            if (audience.Length >= 3 && audience.Length <= 100) yield return audience;
        }
    }

    /// <summary>
    /// Accepts one or more whitespace characters on a single line; commas, dashes or line breaks
    /// between words end a phrase.
    /// </summary>
    private static bool PhraseGap(ReadOnlySpan<char> gap)
        => !gap.IsEmpty && gap.IndexOfAny(['\r', '\n']) < 0
           && gap.ToString().All(char.IsWhiteSpace);

    /// <summary>
    /// The id is a hash of label and query, so the same audience gets the same id on every run; use
    /// case and pain text are fixed wording, not observations.
    /// </summary>
    private static BusinessAudienceHypothesis Hypothesis(
        string label, string query, string[] fit, BusinessCustomerPlanSource source,
        string quote, DateTimeOffset now)
        => new(Id(label + "|" + query),
            label,
            "Explore whether the reviewed offer is relevant to this audience.",
            "This is a targeting hypothesis; need and buying intent have not been verified.",
            query, fit, [Evidence(source, quote, now)]);

    /// <summary>
    /// All-or-nothing: any failing audience, quote or validation returns null for the whole
    /// suggestion instead of a partial workspace.
    /// </summary>
    public static BusinessProspectingWorkspace? ValidateSuggestion(
        BusinessProspectingSuggestion? suggestion,
        IReadOnlyList<BusinessCustomerPlanSource> sources,
        DateTimeOffset now)
    {
        if (suggestion is null || suggestion.Audiences is not { Length: >= 1 and <= MaximumAudiences }) return null;
        // The summary quote must be nonblank, at most 1200 characters and found verbatim (ordinal)
        // inside the quote of the source with the named id.
        var summarySource = Source(sources, suggestion.SummarySourceId, suggestion.SummaryQuote, 1200);
        if (summarySource is null) return null;
        var audiences = new List<BusinessAudienceHypothesis>();
        foreach (var item in suggestion.Audiences)
        {
            // Label, use case and pain text must each be nonblank and within their length caps.
            if (item is null || !Bounded(item.Label, 200) || !Bounded(item.UseCase, 600) || !Bounded(item.PainHypothesis, 600)) return null;
            var source = Source(sources, item.SourceId, item.Quote, 1000);
            if (source is null) return null;
            try
            {
                // LeadDiscoveryRequest validation is reused to check the search query and fit
                // phrases; only ArgumentException is turned into rejection, so other exceptions
                // reach the caller.
                new LeadDiscoveryRequest { Queries = [item.SearchQuery], RequiredPhrases = item.FitPhrases,
                    MaxResultsPerQuery = 3 }.Validate();
            }
            catch (ArgumentException) { return null; }
            // The id hashes the untrimmed label and query, while the stored query and fit phrases
            // are trimmed.
            audiences.Add(new(Id(item.Label + "|" + item.SearchQuery), item.Label, item.UseCase, item.PainHypothesis,
                item.SearchQuery.Trim(), [.. item.FitPhrases.Select(x => x.Trim())], [Evidence(source, item.Quote, now)]));
        }
        // Two audiences with the same label and query hash to the same id, and that rejects the
        // suggestion.
        if (audiences.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != audiences.Count) return null;
        return new(new(suggestion.SummaryQuote, [Evidence(summarySource, suggestion.SummaryQuote, now)]),
            audiences.ToArray(), null, null, null,
            "Suggested audiences are hypotheses to review, not qualified demand.");
    }

    public static BusinessProspectContactRoute[] Routes(IEnumerable<string> routes, string sourceUrl, DateTimeOffset observed)
    {
        // Without a valid business source URL no route can be attributed, so none are returned.
        if (!LeadResearchUrlPolicy.TryGetBusinessUri(sourceUrl, out var source)) return [];
        var result = new List<BusinessProspectContactRoute>();
        // A page may technically contain many routes. Display a small, same-organization audit set.
        foreach (var raw in routes.Take(10))
        {
            // Only the first ten raw entries are examined, including entries this loop then skips,
            // so a valid route eleventh or later is never seen.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 2048 || raw.Any(char.IsControl)) continue;
            if (raw.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                // The parsed address must equal the text after "mailto:" exactly, so display-name
                // forms or anything the parser would normalize are dropped.
                var email = raw[7..];
                if (MailAddress.TryCreate(email, out var mail) && mail.Address == email)
                    result.Add(new(mail.Address, BusinessProspectRouteKind.PublishedEmail,
                        new("published-contact", sourceUrl, raw, observed), false));
            }
            else if (LeadResearchUrlPolicy.TryGetBusinessUri(raw, out var page)
                     && LeadResearchUrlPolicy.Domain(page) == LeadResearchUrlPolicy.Domain(source))
                result.Add(new(raw, BusinessProspectRouteKind.PublishedPage,
                    new("published-contact", sourceUrl, raw, observed), false));
        }
        // Duplicates are removed ignoring case, keeping the first occurrence.
        return result.DistinctBy(x => x.Value, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Revalidates model-selected display URIs against observed same-origin page quotes. A
    /// suggested contact route cannot become prospect state unless it was actually observed.
    /// </summary>
    public static BusinessProspectContactRoute[] CitedRoutes(
        IEnumerable<string> routes,
        IReadOnlyList<LeadEvidence> evidence,
        string expectedDomain)
        => routes.SelectMany(route =>
        {
            // Evidence qualifies only with the exact phrase, a quote equal to the route, a
            // non-default UTC retrieval time, and a source URL on the expected domain.
            var match = evidence.FirstOrDefault(x =>
                x is not null
                && x.Phrase == "Observed published contact route"
                && x.Quote == route
                && x.RetrievedAtUtc != default
                && x.RetrievedAtUtc.Offset == TimeSpan.Zero
                && LeadResearchUrlPolicy.TryGetBusinessUri(x.SourceUrl, out var source)
                && LeadResearchUrlPolicy.Domain(source) == expectedDomain);
            // Unmatched routes vanish; matched ones go back through Routes with the evidence's URL
            // and time, so mail parsing and same-domain checks apply again. Each call sees one
            // route, so duplicate input routes are not merged.
            return match is null ? []
                : Routes([route], match.SourceUrl, match.RetrievedAtUtc);
        }).ToArray();

    public static BusinessProspectDecisionMaker[] People(string text, string url, DateTimeOffset observed)
    {
        // The pattern needs two to four capitalized words, a comma, en dash or hyphen, then a
        // listed title or "Chief" followed by up to 40 letters and spaces; it is case-sensitive,
        // so lowercase names are missed.
        var people = new List<BusinessProspectDecisionMaker>();
        // Conservative display-only extraction: explicit role, no private-person enrichment.
        foreach (Match match in Regex.Matches(text,
            @"\b(?<name>[A-Z][a-z]{1,30}(?: [A-Z][a-z]{1,30}){1,3})\s*[,–-]\s*(?<role>(?:CEO|Founder|Co-Founder|Owner|President|Partner|Director|Manager|Chief [A-Za-z ]{1,40}))\b"))
        {
            // No contact detail is attached, and the evidence quote is the whole matched text.
            people.Add(new(match.Groups["name"].Value, match.Groups["role"].Value, null,
                [new("published-person", url, match.Value, observed)]));
            // Extraction stops after three people, in text order.
            if (people.Count == 3) break;
        }
        return people.ToArray();
    }

    public static BusinessProspectDraft Draft(
        Guid prospectId, string company, BusinessProspectingEvidence[] facts,
        BusinessBriefDefinition brief, DateTimeOffset now,
        BusinessProspectingDraftSuggestion? suggestion = null)
    {
        // Only the first fact is ever quoted or attached as evidence.
        var first = facts.FirstOrDefault();
        // An empty default makes a missing fact fail the completeness check. The quoted opener
        // also needs IsCompletePassage, which evidence built by this class always leaves false.
        var factQuote = first?.Quote ?? "";
        var offerQuote = brief.Offer;
        // A suggestion is taken only when its fact source, fact quote and offer quote all equal
        // the first fact and the brief offer exactly.
        if (suggestion is not null && first is not null
            && suggestion.FactSourceId == first.SourceId
            && suggestion.FactQuote == first.Quote
            && suggestion.OfferQuote == brief.Offer)
        {
            factQuote = suggestion.FactQuote;
            offerQuote = suggestion.OfferQuote;
        }
        // A display excerpt is opportunistic context; an unrelated byte boundary never becomes a factual claim.
        var fact = first is not null && first.IsCompletePassage && CompleteCustomerQuote(factQuote, CustomerFactQuoteLimit)
            ? "I noticed this on your website: “" + factQuote + "”" + QuoteSentenceEnding(factQuote)
            : "I'm reaching out to see whether a conversation could be useful.";
        // QuoteSentenceEnding runs only after the completeness check has confirmed the quote is
        // nonblank, so its last-character lookup always has a character. For an offer "We repair
        // bikes" the sentence ends "“We repair bikes”."; a quote ending in ".", "?" or "!" gets no
        // extra period.
        var offerSentence = CompleteCustomerQuote(offerQuote, CustomerOfferQuoteLimit)
            ? "\n\nWe offer: “" + offerQuote + "”" + QuoteSentenceEnding(offerQuote)
            : "";
        // The company name is cut to 100 characters for the subject; the body is the greeting,
        // fact or generic opener, optional offer and closing question.
        return new(prospectId, 1, "A question for " + Excerpt(company, 100),
            "Hello,\n\n" + fact + offerSentence
            + "\n\nWould it be useful to discuss whether this fits your business?",
            first is null ? [] : [first], now);
    }

    /// <summary>Enforces the browser/API mailbox-format contract for a draft-only record.</summary>
    public static void ValidateDraftText(string subject, string body)
    {
        // Null or blank text fails Bounded and throws ArgumentException rather than
        // NullReferenceException; the subject allows no control characters, the body only tab, LF
        // and CR.
        if (!Bounded(subject, 200) || !Bounded(body, 16000)
            || subject.Any(char.IsControl)
            || body.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
        {
            throw new ArgumentException(
                "Use a subject of at most 200 characters and a draft of at most 16,000 characters. " +
                "No sending is enabled.");
        }
    }

    /// <summary>
    /// Cuts before trimming, so the result can be shorter than the maximum: Excerpt("  abc  ", 4)
    /// takes "  ab" and returns "ab".
    /// </summary>
    public static string Excerpt(string value, int maximum) => value[..Math.Min(value.Length, maximum)].Trim();

    /// <summary>
    /// Whether a reviewed source span is complete enough to become a customer-visible quotation.
    /// This is not a factual proof of the whole firm's completeness.
    /// </summary>
    private static bool CompleteCustomerQuote(string? value, int maximum)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;

    /// <summary>Return the sentence-closing character needed after a complete quotation.</summary>
    private static string QuoteSentenceEnding(string value)
        => value.TrimEnd()[^1] is '.' or '?' or '!' ? "" : ".";

    /// <summary>
    /// Returns the first source whose id matches and whose quote contains the given quote; a failed
    /// quote check yields null just like an unknown id.
    /// </summary>
    private static BusinessCustomerPlanSource? Source(
        IReadOnlyList<BusinessCustomerPlanSource> sources, string id, string? quote, int maximum)
        => sources.FirstOrDefault(x => x.Id == id && SourceQuote(x.Quote, quote, maximum));

    /// <summary>
    /// The quote must be nonblank and within the limit, and a source with no quote never matches.
    /// </summary>
    private static bool SourceQuote(string? source, string? quote, int max)
        => !string.IsNullOrWhiteSpace(quote) && quote.Length <= max && source?.Contains(quote, StringComparison.Ordinal) == true;

    /// <summary>
    /// Blank or null values fail, as does anything longer than the maximum.
    /// </summary>
    private static bool Bounded(string value, int max) => !string.IsNullOrWhiteSpace(value) && value.Length <= max;

    /// <summary>
    /// The source's own observation time is preferred; the current time is used only when the
    /// source has none.
    /// </summary>
    private static BusinessProspectingEvidence Evidence(
        BusinessCustomerPlanSource source, string quote, DateTimeOffset now)
        => new(source.Id, source.Reference, quote, source.ObservedAtUtc ?? now);

    /// <summary>
    /// Keeps the first 16 hex digits (64 bits) of the SHA-256 of the UTF-8 text, lowercased, so ids
    /// are stable across runs.
    /// </summary>
    private static string Id(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();

    /// <summary>
    /// Singular and plural head nouns that can end an audience span; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> AudienceHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "consultant", "consultants", "contractor", "contractors", "freelancer", "freelancers", "professional", "professionals",
        "owner", "owners", "founder", "founders", "entrepreneur", "entrepreneurs", "manager", "managers",
        "director", "directors", "developer", "developers", "engineer", "engineers", "researcher", "researchers",
        "designer", "designers", "creator", "creators", "teacher", "teachers", "educator", "educators",
        "student", "students", "coach", "coaches", "accountant", "accountants", "lawyer", "lawyers", "attorney", "attorneys",
        "physician", "physicians", "nurse", "nurses", "dentist", "dentists", "veterinarian", "veterinarians",
        "therapist", "therapists", "architect", "architects", "realtor", "realtors", "technician", "technicians",
        "worker", "workers", "producer", "producers", "artist", "artists", "retailer", "retailers",
        "team", "teams", "agency", "agencies", "firm", "firms", "clinic", "clinics", "practice", "practices",
        "shop", "shops", "school", "schools", "hospital", "hospitals", "restaurant", "restaurants",
        "nonprofit", "nonprofits", "business", "businesses", "organization", "organizations", "cooperative", "cooperatives",
        "manufacturer", "manufacturers"
    };

    /// <summary>
    /// Articles, pronouns, prepositions and verbs that end the leftward walk, so "we serve" or
    /// "for" never become part of an audience.
    /// </summary>
    private static readonly HashSet<string> AudienceBoundaries = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "your", "our", "their", "his", "her", "its", "my", "this", "that", "these", "those",
        "we", "you", "they", "it", "who", "which", "what", "when", "where", "how", "why", "all", "any", "every",
        "for", "by", "to", "from", "with", "without", "in", "on", "at", "of", "and", "or", "but", "as", "is", "are",
        "was", "were", "be", "been", "being", "can", "could", "will", "would", "should", "must",
        "serve", "serves", "serving", "help", "helps", "helping", "support", "supports", "supporting",
        "provide", "provides", "providing", "deliver", "delivers", "delivering", "build", "built",
        "designed", "use", "uses", "used", "make", "makes", "run", "runs", "need", "needs", "want", "wants",
        "seeking", "choose", "find", "search", "discover", "reach", "meet", "hire", "contact", "connect",
        "ask", "asked", "learn", "start", "prepare", "review", "manage", "managing", "track", "evaluate", "get",
        "keep", "keeps", "keeping", "kept", "see", "visit", "open", "save", "browse", "explore", "anyone", "someone", "everyone"
    };

    // These are not general professions even when immediately preceding work; exclude software artefacts
    // such as "AI tools" and "password managers" from inferred customer audiences.
    private static readonly HashSet<string> NonAudienceModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "ai", "artificial", "automated", "virtual", "software", "model", "models",
        "password", "passwords", "credential", "file", "files", "document", "documents",
        "package", "packages", "download", "downloads", "browser", "browsers",
        "storage", "memory", "data", "database", "databases", "prompt", "prompts", "task", "tasks", "job", "jobs"
    };

    /// <summary>
    /// Heads that also act as modifiers when another head follows, allowing spans such as
    /// "restaurant owners" while still stopping the walk at pure heads.
    /// </summary>
    private static readonly HashSet<string> AudienceHeadModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "nonprofit", "clinic", "school", "hospital", "restaurant", "shop", "agency", "business", "organization"
    };
    /// <summary>
    /// Heads too generic to stand alone; at least one specific modifier must remain before them.
    /// </summary>
    private static readonly HashSet<string> GeneralAudienceHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        "team", "teams", "business", "businesses", "organization", "organizations"
    };
    /// <summary>
    /// Vague modifiers stripped from the front of a generic-head span before checking that a
    /// specific word remains.
    /// </summary>
    private static readonly HashSet<string> GeneralAudienceModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "shared", "internal", "own", "connected", "whole", "all", "other", "existing", "current",
        "new", "every", "any", "some", "many", "entire", "general", "better", "right"
    };
}

/// <summary>
/// Public evidence retained for one prospect, including whether its source displayed a complete passage.
/// </summary>
public sealed record BusinessProspectingEvidence(
    string SourceId,
    string Url,
    string Quote,
    DateTimeOffset ObservedAtUtc,
    bool IsCompletePassage = false)
{
    // Prospect records written before source passages are carried are intentionally read as non-authorizing.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsCompletePassage { get; init; } = IsCompletePassage;
}
