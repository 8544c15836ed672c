/*
 * Turns fetched public web pages into evidence records made of string facts. Observe checks that a
 * page belongs to the expected domain and was fetched within the last five minutes. It then looks
 * for each qualification criterion as a whole phrase in the normalized text and keeps a window of
 * text around every hit, counting criteria as matched only when the page lists the expected mailto
 * route. ReferenceEvidence packages already collected quotes about a separately named
 * organization, dropping contact-route entries, and labels the relationship "unverified". Both
 * outputs end with a JSON observation fact after the per-quote facts.
 */
using SydeTor.Agent.Marketing;
using System.Text.Json;

namespace SydeTor.Agent.Business;

public static class BusinessPublicReferencePolicy
{
    public const string SourceIdentityPrefix = "public-reference:";
    public const string QuoteFactPrefix = "Attributed public reference quote: ";
    public const string ObservationFactPrefix = "Public reference observation: ";
    public const string Relationship = "unverified";
    public const string Interpretation = "Published public source mentions attributed to a separate organization; not customer identity, supplier agreement, endorsement, consent or outreach authorization.";
    public const int MaximumQuotes = 8;

    /// <summary>
    /// Ordinal, case-sensitive prefix test, matching the identity that ReferenceEvidence builds.
    /// </summary>
    public static bool IsReference(BusinessEvidenceFact fact) =>
        fact.SourceIdentity.StartsWith(SourceIdentityPrefix, StringComparison.Ordinal);

    public static BusinessEvidenceFact ReferenceEvidence(Guid prospectId, string domain, string displayName, string sourceUrl,
        IReadOnlyList<LeadEvidence> evidence, DateTimeOffset now)
    {
        // The source page must parse as a business URI whose domain equals domain exactly; 253
        // characters is the longest a DNS name may be.
        if (prospectId == Guid.Empty || string.IsNullOrWhiteSpace(domain) || domain.Length > 253 ||
            !LeadResearchUrlPolicy.TryGetBusinessUri(sourceUrl, out var uri) || LeadResearchUrlPolicy.Domain(uri) != domain)
            throw new ArgumentException("A public reference needs its saved research identity and a source page on the same business domain.");
        if (evidence is null || evidence.Count == 0 || evidence.Any(x => x is null))
            throw new ArgumentException("A public reference needs retained attributed evidence.");
        // Contact-route entries are removed by exact phrase and only counted: with ten items of
        // which three are contact routes, seven are kept and excluded is 3.
        var retained = evidence.Where(x => x.Phrase != "Observed published contact route").ToArray();
        var excluded = evidence.Count - retained.Length;
        // The limit is checked after filtering, so nine contact-route items plus eight quotes
        // still pass.
        if (retained.Length == 0 || retained.Length > MaximumQuotes)
            throw new ArgumentException("A public reference needs one to eight retained quotes.");
        // Each quote must carry a set retrieval time in UTC (offset zero) that is not later than
        // now, and a source page on the same domain as the reference.
        foreach (var item in retained)
            if (string.IsNullOrWhiteSpace(item.Phrase) || string.IsNullOrWhiteSpace(item.Quote) ||
                item.Quote.Length > 4000 || item.RetrievedAtUtc == default || item.RetrievedAtUtc.Offset != TimeSpan.Zero ||
                item.RetrievedAtUtc > now || !LeadResearchUrlPolicy.TryGetBusinessUri(item.SourceUrl, out var quoteUri) ||
                LeadResearchUrlPolicy.Domain(quoteUri) != domain)
                throw new ArgumentException("Each retained quote needs its literal text, same-domain source page and actual UTC retrieval time.");
        // The fact's retrieval time is the latest among the retained quotes.
        var retrieved = retained.Max(x => x.RetrievedAtUtc);
        var facts = new List<string>();
        facts.AddRange(retained.Select(x => QuoteFactPrefix + JsonSerializer.Serialize(x)));
        facts.Add(ObservationFactPrefix + JsonSerializer.Serialize(new
        {
            name = displayName.Length <= 300 ? displayName : displayName[..300], domain, prospectId,
            relationship = Relationship, quotes = retained.Length, excluded,
            interpretation = Interpretation
        }));
        // The identity "public-reference:<domain>:<32 hex digits>" starts with
        // SourceIdentityPrefix, so IsReference recognizes it.
        return new BusinessEvidenceFact(SourceIdentityPrefix + domain + ":" + prospectId.ToString("N"),
            sourceUrl, retrieved, facts.ToArray(), false, false);
    }
}

public sealed record BusinessResearchObservation(BusinessEvidenceFact Evidence, string[] MatchedCriteria, bool ContactRouteVerified);

public static class BusinessResearchObservationRules
{
    public static BusinessResearchObservation Observe(BusinessBriefDefinition brief, LeadPage page, string expectedDomain,
        string contactEmail, DateTimeOffset now)
    {
        brief.Validate();
        if (!LeadResearchUrlPolicy.TryGetBusinessUri(page.Url, out var uri) || LeadResearchUrlPolicy.Domain(uri) != expectedDomain ||
            page.Text is null || page.Text.Length > 100_000 || page.RetrievedAtUtc > now || page.RetrievedAtUtc < now.AddMinutes(-5))
            throw new ArgumentException("The fetched page must retain the business identity and an actual current retrieval time.");
        var route = "mailto:" + contactEmail;
        // Routes are compared without regard to letter case, so addresses differing only in case
        // still count as the same route.
        var hasRoute = page.ContactRoutes.Any(x => string.Equals(x, route, StringComparison.OrdinalIgnoreCase));
        var text = LeadDiscovery.Normalize(page.Text);
        var evidence = new List<LeadEvidence>();
        // Criteria differing only in case are searched once.
        foreach (var criterion in brief.QualificationCriteria.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var phrase = LeadDiscovery.Normalize(criterion);
            var index = FindPhrase(text, phrase);
            if (index >= 0) evidence.Add(new LeadEvidence(criterion,
                text.Substring(Math.Max(0, index - 90), Math.Min(text.Length - Math.Max(0, index - 90), phrase.Length + 180)),
                page.Url, page.RetrievedAtUtc));
        }
        // Without the contact route, quotes are still recorded as facts but no criterion counts as
        // matched.
        var matches = hasRoute ? evidence.Select(x => x.Phrase).ToArray() : Array.Empty<string>();
        var facts = new List<string>();
        // Facts are ordered as matched criterion names, then one quote fact per hit, then the
        // observation summary.
        facts.AddRange(matches);
        facts.AddRange(evidence.Select(x => "Attributed public source quote: " + JsonSerializer.Serialize(x)));
        facts.Add("Public research observation: " + JsonSerializer.Serialize(new
        {
            title = page.Title.Length <= 300 ? page.Title : page.Title[..300],
            contactRoute = hasRoute ? route : null,
            contactRouteVerified = hasRoute,
            interpretation = "Literal public source mentions only; no buyer intent, contact permission or customer confirmation inferred."
        }));
        return new BusinessResearchObservation(new BusinessEvidenceFact("public-research:" + expectedDomain, page.Url,
            page.RetrievedAtUtc, [.. facts], ContactRouteMissing: !hasRoute, QualificationResearchAvailable: false),
            matches, hasRoute);
    }

    /// <summary>
    /// Returns the first hit not embedded in a longer word; a side is checked for a word boundary
    /// only when the phrase itself ends there in a letter or digit.
    /// </summary>
    private static int FindPhrase(string text, string phrase)
    {
        for (var offset = 0; offset < text.Length;)
        {
            var index = text.IndexOf(phrase, offset, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return -1;
            var end = index + phrase.Length;
            // In "said ai", the phrase "ai" first hits at 1, preceded by 's', so the search
            // resumes at 2 and returns 5.
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1]) || !char.IsLetterOrDigit(phrase[0])) &&
                (end == text.Length || !char.IsLetterOrDigit(text[end]) || !char.IsLetterOrDigit(phrase[^1])))
                return index;
            // Resuming one past a rejected hit lets overlapping occurrences still be tried.
            offset = index + 1;
        }
        return -1;
    }
}
