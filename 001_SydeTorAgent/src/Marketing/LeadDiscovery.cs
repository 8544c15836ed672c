/*
 * Turns search queries, or one named URL, into business leads backed by verbatim quotes from
 * fetched pages. RunAsync searches each distinct query and screens every hit through the URL
 * policy, the exclusions, an in-run URL set and the sink's stored domains. It then reads the page,
 * rejects it if the final address moved to another domain, and hands it to BuildLead.
 * ResearchExactAsync runs the same path for a single URL and reports one outcome together with a
 * text hash. BuildLead keeps a page only if every required phrase appears in its
 * whitespace-normalized text. MarketingBuyerCompletionPolicy separately decides whether a
 * researched buyer batch may be called ready.
 */
using System.Net;
using System.Text;
using SydeTor.Agent.Business;

namespace SydeTor.Agent.Marketing;

/// <summary>Discovers public businesses and persists exact-text evidence. The feature owns no database.</summary>
public sealed class LeadDiscovery
{
    /// <summary>
    /// Tags every contact-route quote that BuildLead appends, which keeps those entries apart from
    /// required-phrase evidence.
    /// </summary>
    public const string ContactRouteEvidencePhrase = "Observed published contact route";
    readonly ILeadDiscoveryWeb web; readonly ILeadProspectSink sink;
    public LeadDiscovery(ILeadDiscoveryWeb web, ILeadProspectSink sink) { this.web = web; this.sink = sink; }
    public async Task<LeadDiscoveryResult> RunAsync(LeadDiscoveryRequest request, CancellationToken ct = default)
    {
        // The seen set holds absolute URIs compared case-insensitively, so two hits that differ
        // only in path casing count as one.
        request.Validate(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var issues = new List<LeadDiscoveryIssue>(); var saved = new List<string>();
        // examined counts pages actually fetched. duplicates covers in-run repeats, domains the
        // sink already holds, and saves the sink declined.
        int examined = 0, count = 0, duplicates = 0, noFit = 0;
        // Distinct runs before Trim, so " shop" and "shop" are both searched.
        foreach (var query in request.Queries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested(); IReadOnlyList<LeadSearchHit> hits;
            // A cancellation exception while the caller's token is still live is treated as a
            // timeout and logged as an issue. Real cancellation propagates.
            try { hits = await web.SearchAsync(query.Trim(), request.MaxResultsPerQuery, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { issues.Add(new(query, "Search timed out; retry this query.")); continue; }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { issues.Add(new(query, "Search unavailable; retry this query.")); continue; }
            // An empty result only adds an issue, and the inner loop then does nothing.
            if (hits.Count == 0) issues.Add(new(query, "No results returned; broaden the query or check the search connection."));
            // Take caps the hits again in case the search returns more than were asked for.
            foreach (var hit in hits.Take(request.MaxResultsPerQuery))
            {
                // Hits that fail the business-URI policy are dropped without an issue or a
                // counter.
                ct.ThrowIfCancellationRequested(); if (!LeadResearchUrlPolicy.TryGetBusinessUri(hit.Url, out var hitUri)) continue; var domain = LeadResearchUrlPolicy.Domain(hitUri!);
                // Exclusions match the domain or any subdomain of it, so excluding "example.com"
                // also drops "shop.example.com".
                if (request.ExcludedDomains.Any(d => LeadResearchUrlPolicy.IsDomain(domain, d.Trim()))) continue;
                // The URL set is checked before the sink, so a repeated URL costs no sink call.
                if (!seen.Add(hitUri!.AbsoluteUri)) { duplicates++; continue; }
                if (await sink.ContainsDomainAsync(domain, ct).ConfigureAwait(false)) { duplicates++; continue; }
                examined++; LeadPage page;
                // Timeouts are keyed by domain, while other failures are keyed by the URL without
                // its query string or fragment.
                try { page = await web.ReadAsync(hitUri.AbsoluteUri, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { issues.Add(new(domain, "Page timed out; no evidence recorded.")); continue; }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { issues.Add(new(hitUri.GetLeftPart(UriPartial.Path), "Page unavailable or refused; no evidence recorded.")); continue; }
                if (!LeadResearchUrlPolicy.TryGetBusinessUri(page.Url, out var destination) || LeadResearchUrlPolicy.Domain(destination!) != domain) { issues.Add(new(domain, "The page changed business identity; research the destination separately.")); continue; }
                // The query text becomes the lead's stored reason, and the scope is fixed to
                // Outreach.
                var lead = BuildLead(page, domain, request.RequiredPhrases, query, LeadResearchUseScope.Outreach); if (lead is null) { noFit++; continue; }
                if (await sink.SaveAsync(lead, ct).ConfigureAwait(false)) { count++; saved.Add(domain); } else duplicates++;
            }
        }
        return new(examined, count, duplicates, noFit, issues, saved);
    }
    /// <summary>Fetches one named business page and builds the same exact-evidence lead without search.</summary>
    public async Task<LeadExactResearchResult> ResearchExactAsync(LeadExactResearchRequest request, CancellationToken ct = default)
    {
        request.Validate();
        LeadResearchUrlPolicy.TryGetBusinessUri(request.Url, out var uri); var domain = LeadResearchUrlPolicy.Domain(uri!);
        // A domain already stored returns before any fetch, with zero counts.
        if (await sink.ContainsDomainAsync(domain, ct).ConfigureAwait(false)) return new(LeadExactResearchOutcome.Duplicate, domain, null, null, null, 0, 0, "This business domain already has saved research; the existing record was retained without a new fetch.");
        LeadPage page;
        try { page = await web.ReadAsync(uri!.AbsoluteUri, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new(LeadExactResearchOutcome.Unavailable, domain, null, null, null, 0, 0, "Page timed out; no evidence recorded."); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return new(LeadExactResearchOutcome.Unavailable, domain, null, null, null, 0, 0, "Page unavailable or refused; no evidence recorded."); }
        // Applies the same identity rule as RunAsync, but this outcome still reports the final URL
        // and the retrieval time.
        if (!LeadResearchUrlPolicy.TryGetBusinessUri(page.Url, out var destination) || LeadResearchUrlPolicy.Domain(destination!) != domain)
            return new(LeadExactResearchOutcome.IdentityChanged, domain, page.Url, page.RetrievedAtUtc, null, 0, 0, "The page changed business identity; research the destination separately.");
        // Hashing the normalized text gives the same hash for whitespace-only changes. It is
        // computed before the phrase check, so NoFit results carry it too.
        var textHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(page.Text))));
        var lead = BuildLead(page, domain, request.RequiredPhrases, request.Reason.Trim(), request.UseScope);
        if (lead is null) return new(LeadExactResearchOutcome.NoFit, domain, page.Url, page.RetrievedAtUtc, textHash, 0, 0, "At least one required phrase is absent from the fetched page; nothing was saved.");
        var saved = await sink.SaveAsync(lead, ct).ConfigureAwait(false);
        // The evidence count includes contact-route entries as well as phrase quotes.
        return new((saved ? LeadExactResearchOutcome.Saved : LeadExactResearchOutcome.Duplicate) , domain, page.Url, page.RetrievedAtUtc, textHash, lead.Evidence.Count, lead.ContactRoutes.Count, saved ? null : "A competing save retained the existing record; nothing was overwritten.");
    }
    /// <summary>
    /// Returns null when any distinct required phrase is missing. With no required phrases, the
    /// lead is built from contact routes alone.
    /// </summary>
    static ResearchedLead? BuildLead(LeadPage page, string domain, string[] requiredPhrases, string query, LeadResearchUseScope useScope)
    {
        var normalized = Normalize(page.Text); var evidence = new List<LeadEvidence>();
        // Phrases are normalized and compared ignoring case, so "free  trial" and "Free trial"
        // count once.
        foreach (var phrase in requiredPhrases.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var at = normalized.IndexOf(phrase, StringComparison.OrdinalIgnoreCase); if (at < 0) break;   // One absent phrase rejects the business fail-closed.
            // The quote takes up to 90 characters on each side, clipped to the text. For a
            // 10-character match at index 40, from is 0 and the length is min(textLength, 190), so
            // the window runs further after the match instead of shrinking.
            var from = Math.Max(0, at - 90); var quote = normalized.Substring(from, Math.Min(normalized.Length - from, phrase.Length + 180)); evidence.Add(new(phrase, quote, page.Url, page.RetrievedAtUtc));
        }
        // Because the loop stops at the first miss, a shortfall here means rejection, while an
        // empty phrase list gives 0 == 0.
        if (evidence.Count != requiredPhrases.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).Count()) return null;
        // Only the first ten contact routes are used. Those raw routes are stored on the lead, and
        // the policy's result supplies the quotes.
        var normalizedRoutes = page.ContactRoutes.Take(10).ToArray(); var contactRoutes = BusinessProspectingPolicy.Routes(normalizedRoutes, page.Url, page.RetrievedAtUtc);
        evidence.AddRange(contactRoutes.Select(route => new LeadEvidence(ContactRouteEvidencePhrase, route.Evidence.Quote, page.Url, page.RetrievedAtUtc)));
        // A blank title falls back to the domain, and any other title is cut to 300 characters.
        return new(domain, string.IsNullOrWhiteSpace(page.Title) ? domain : page.Title[..Math.Min(page.Title.Length, 300)], page.Url, evidence, normalizedRoutes, query, useScope);
    }
    /// <summary>
    /// Splitting with a null separator splits on all whitespace, so "  a\n\tb " becomes "a b".
    /// </summary>
    public static string Normalize(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
public static class LeadResearchUrlPolicy
{
    /// <summary>
    /// Hosts listed here, and their subdomains, are never accepted as business URIs.
    /// </summary>
    static readonly string[] Social = ["x.com", "twitter.com", "linkedin.com", "reddit.com", "facebook.com", "instagram.com"];
    public static bool TryGetBusinessUri(string? value, out Uri? uri)
    {
        // Accepts only absolute http(s) URLs of at most 2048 characters on the default port, with
        // no user info and a dotted DNS host. The host must not end in "." or ".local" and must
        // not be social. The IdnHost form is the one checked against the social list.
        if (value is not null && value.Length <= 2048 && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme is "http" or "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.HostNameType == UriHostNameType.Dns && uri.Host.Contains('.') && !uri.Host.EndsWith('.') && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && !IsSocial(uri.IdnHost)) return true;
        uri = null; return false;
    }
    static bool IsSocial(string host) => Social.Any(d => IsDomain(host, d));
    public static string Domain(Uri uri) => uri.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.IdnHost[4..].ToLowerInvariant() : uri.IdnHost.ToLowerInvariant();
    /// <summary>
    /// The "." prefix keeps "notexample.com" from matching "example.com".
    /// </summary>
    public static bool IsDomain(string host, string domain) => host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}

public static class MarketingBuyerCompletionPolicy
{
    public static void RequireReadyContacts(MarketingCampaignBuyers buyers)
    {
        // The batch must be finished, have at most five items, and give each item a non-null email
        // list of at most twenty entries.
        if ((buyers.Status is not ("Completed" or "CompletedWithIssues") || buyers.Items is null || buyers.Items.Length > 5 || buyers.Items.Any(x => x is null || x.PublishedEmails is null || x.PublishedEmails.Length > 20))) throw new InvalidOperationException("Complete and check this batch's buyer research before calling it ready.");
        // A completed batch with no items passes.
        if (buyers.Items.Length == 0) return;
        var withPublishedRoute = buyers.Items.Where(x => x.PublishedEmails.Length > 0).ToArray();
        if (withPublishedRoute.Length == 0) throw new InvalidOperationException("The researched businesses have no checked email route yet. Find a published business contact before calling the email batch ready.");
        // Buyers without a published email are not checked. Every other buyer needs positive
        // contact and task ids, a case, and a saved email found among its published emails,
        // ignoring case.
        if (withPublishedRoute.Any(x => x.ContactId is not > 0 || x.TaskId is not > 0 || x.CaseId is null || string.IsNullOrWhiteSpace(x.SavedEmail) || !x.PublishedEmails.Contains(x.SavedEmail!, StringComparer.OrdinalIgnoreCase))) throw new InvalidOperationException("Save the checked buyers as canonical contacts with owned follow-ups, then read them back before calling this email batch ready.");
    }
}
