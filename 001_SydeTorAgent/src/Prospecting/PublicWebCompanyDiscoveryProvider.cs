/*
 * Turns a search query into attributed company prospects by running one web search, reading up to
 * ten result pages, and keeping only pages whose own structured evidence shows they describe the
 * site's own business. Both search methods share one loop. In it, a single allowance counts every
 * page read, including an optional same-origin contact-page follow, and per-run sets stop a domain
 * or URL from being handled twice. Each rejection after a hit's URL is accepted becomes a page
 * attempt with a reason. The returned coverage counts let callers tell failed reads from pages
 * that were read but did not fit.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Marketing;

namespace SydeTor.Agent.Prospecting;

/// <summary>Verbatim public-page evidence.</summary>
public sealed class PublicWebCompanyDiscoveryProvider : IObservedCompanyDiscoveryProvider
{
    private readonly ILeadDiscoveryWeb _web;
    /// <summary>
    /// Zero disables the contact-page follow and one enables it; any other value, including a
    /// negative one, is rejected only when a search runs.
    /// </summary>
    private readonly int _contactPagesPerCompany;
    public const string CacheSemanticVersion = "public-business-page-evidence.v4";
    public PublicWebCompanyDiscoveryProvider(ILeadDiscoveryWeb web, int contactPagesPerCompany = 0)
    { _web = web; _contactPagesPerCompany = contactPagesPerCompany;
      // The ten declared here matches the hard cap of ten that the search applies to both the
      // result count and the page reads.
      Metadata = new ProspectProviderMetadata("public-web",
        "Public business websites", ProspectCapability.CompanyDiscovery,
        "https://search.brave.com/", "At most ten total page reads per run, bounded by the requested result limit. An enabled contact-page follow consumes that same allowance. Articles and directories are not business prospects; ambiguous sources need review. Firmographic, technology, funding and identity filters need additional evidence.", "lookup",
        Decimal.Zero, null,
        10, ["Query", "Keywords", "ExcludedDomains"],
        "Retain attributed public observations; publication supplies no contact permission.") { CacheSemanticVersion = CacheSemanticVersion }; }
    public ProspectProviderMetadata Metadata { get; }
    public static string SearchQuery(ProspectSearchSpec search)
    {
        // A blank Query falls back to keywords, then industries, then locations, joined by spaces;
        // for example, a blank Query with Keywords ["roofing"] and Locations ["Ohio"] gives
        // "roofing Ohio". If every source is empty, the method throws instead of searching with
        // nothing.
        string query = search.Query.Trim(); if (query.Length == 0) query = string.Join(" ", search.Keywords.Concat(search.Industries).Concat(search.Locations)).Trim();
        return query.Length > 0 ? query : throw new ArgumentException("Enter short public business search terms before running discovery.");
    }
    /// <summary>
    /// Runs the observed search with a hook that does nothing, so no work happens between the
    /// duplicate check and each page read.
    /// </summary>
    public Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(
        ProspectSearchSpec search, string? credential, string? cursor = null,
        CancellationToken ct = default)
        => SearchCompaniesObservedAsync(search, credential,
            static (_, _) => Task.CompletedTask, cursor, ct);

    /// <summary>
    /// beforeRead runs only for hits that passed the URL, exclusion and duplicate checks, just
    /// before their page is fetched. Deadline cancellation inside it becomes Unavailable, and any
    /// other exception it throws propagates to the caller.
    /// </summary>
    public async Task<ProspectPage<ProspectCompany>> SearchCompaniesObservedAsync(
        ProspectSearchSpec search, string? credential,
        Func<string, CancellationToken, Task> beforeRead, string? cursor = null,
        CancellationToken ct = default)
    {
        search.Validate();
        // The unsigned cast makes a negative count wrap to a large value, so one comparison admits
        // only zero and one.
        if ((uint)_contactPagesPerCompany > 1u) throw new ArgumentOutOfRangeException("contactPagesPerCompany");
        // Any cursor yields an empty page, because all results come from one search and the
        // returned page carries a null cursor.
        if (cursor != null) return new([]);
        // The linked source fires on the caller's token or after thirty seconds. The catch filters
        // test ct to tell the two apart: caller cancellation is rethrown, and deadline expiry
        // becomes Unavailable.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var token = deadline.Token;
        string query = SearchQuery(search);
        IReadOnlyList<LeadSearchHit> hits;
        // The query is cut to 4000 characters, and the search asks for no more than Limit results,
        // capped at ten.
        try { hits = await _web.SearchAsync(
            query[..Math.Min(query.Length, 4000)],
            Math.Min(search.Limit, 10), token).ConfigureAwait(false); }
        // A stopped browser read is an external no-result outcome, not a
        // completed zero-prospect page; callers must retry safely.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ProspectProviderException(Metadata.Id,
            ProspectProviderError.Unavailable) { NoExternalEffect = true }; }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        { throw new ProspectProviderException(Metadata.Id,
            ProspectProviderError.Unavailable) { NoExternalEffect = true }; }
        // The hit list is trimmed again in case the search returns more than requested.
        // bounded.Length is reported as the number of hits considered even when the allowance ends
        // the loop early.
        var bounded = hits.Take(Math.Min(search.Limit,
            10)).ToArray();
        var results = new List<ProspectCompany>();
        var attempts = new List<ProspectPageAttempt>();
        // read counts pages that passed the ownership checks, failures counts pages that could not
        // be opened or checked, noFit counts read pages rejected on kind or keywords, and used
        // counts every page read attempt, including contact pages and unusable URLs.
        int read = 0, failures = 0, noFit = 0, contactRead = 0, contactFailures = 0, used = 0;
        int allowance = Math.Min(search.Limit, 10);
        // acceptedDomains keeps one company per domain, compared case-insensitively; seenPages
        // stops the same exact URL, main or contact page, from being read twice.
        var acceptedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPages = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hit in bounded)
        {
            // Caller cancellation propagates as OperationCanceledException, while deadline expiry
            // becomes an Unavailable error, so the two stay distinguishable.
            ct.ThrowIfCancellationRequested();
            if (deadline.IsCancellationRequested)
                throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Unavailable)
                { NoExternalEffect = true };
            // Reading the page always consumes the allowance, even when the
            // source is later judged unsuitable — matches the real browser attempt count.
            if (used >= allowance) break;
            // An unusable result URL costs a slot and counts as a failure, but it records no
            // attempt because there is no anchor URL to report.
            if (!LeadResearchUrlPolicy.TryGetBusinessUri(hit.Url, out var anchor))
            { failures++; used++; continue; }
            var domain = LeadResearchUrlPolicy.Domain(anchor);
            // Excluded, already accepted or already seen hits are recorded as skipped without
            // using the allowance.
            if (search.ExcludedDomains.Contains(domain, StringComparer.OrdinalIgnoreCase)
                || acceptedDomains.Contains(domain) || !seenPages.Add(anchor.AbsoluteUri))
            { attempts.Add(new(anchor.AbsoluteUri, "Skipped: excluded or already checked")); continue; }
            try { await beforeRead(domain, token).ConfigureAwait(false); }
            // Persisting external provenance is the remaining effect boundary.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new ProspectProviderException(Metadata.Id,
                ProspectProviderError.Unavailable) { NoExternalEffect = true }; }
            // The slot is taken before the read, so a read that throws still counts against the
            // allowance.
            used++; LeadPage? page;
            // Deadline expiry becomes Unavailable and caller cancellation is rethrown. Any other
            // read error is a per-page failure, and the loop moves on to the next hit.
            try { page = await _web.ReadAsync(hit.Url, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ProspectProviderException(Metadata.Id,
                    ProspectProviderError.Unavailable) { NoExternalEffect = true };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { failures++; attempts.Add(new(anchor.AbsoluteUri, "Could not open this page")); continue; }
            // A redirect to another domain, an unusable final URL or blank text rejects the page,
            // so evidence is kept only for the domain that was searched.
            if (!LeadResearchUrlPolicy.TryGetBusinessUri(page.Url, out var actual)
                || LeadResearchUrlPolicy.Domain(actual) != domain || string.IsNullOrWhiteSpace(page.Text))
            { failures++; attempts.Add(new(anchor.AbsoluteUri, "Page was empty or moved to another business")); continue; }
            var evidence = page.BusinessStructure;
            // The evidence must describe exactly the page read: the same URL, a known page kind,
            // and a hash equal to TextHash of the returned text. The hash is compared as an exact
            // string, so it must also use the same uppercase hex form.
            if (evidence is null || evidence.SourceUrl != page.Url
                || evidence.TextSha256 != TextHash(page.Text)
                || evidence.Kind == LeadBusinessPageKind.Unknown)
            { failures++; attempts.Add(new(anchor.AbsoluteUri, "Could not confirm this business owns the page")); continue; }
            // Publishers and directories are research signals only; they
            // are not service prospects of the customer's ICP. Deciding
            // this before the fit gate keeps the coverage counts honest.
            if (evidence.Kind is LeadBusinessPageKind.Article or LeadBusinessPageKind.Directory)
            { read++; noFit++; attempts.Add(new(anchor.AbsoluteUri, "Article or directory, not a business service page")); continue; }
            var ownQuotes = evidence.OwnBusinessQuotes;
            var headingQuotes = evidence.MainHeadingQuotes ?? [];
            // Own-business quotes must be present, and each list holds at most eight quotes, with
            // at least one quote overall. Every quote must be non-blank, at most 1000 characters,
            // and found verbatim in the page text with ordinal case.
            if (evidence.Kind != LeadBusinessPageKind.OwnBusiness || ownQuotes == null
                || ownQuotes.Length > 8
                || headingQuotes.Length > 8
                || ownQuotes.Length + headingQuotes.Length == 0
                || ownQuotes.Concat(headingQuotes).Any(q => string.IsNullOrWhiteSpace(q)
                    || q.Length > 1000
                    || !page.Text.Contains(q, StringComparison.Ordinal)))
            { failures++; attempts.Add(new(anchor.AbsoluteUri, "Business evidence could not be checked")); continue; }
            // read is counted before the keyword gate, so a page that fails only on keywords shows
            // as read and noFit, not as a failure.
            read++;
            // Every keyword must appear, case-insensitively, in some quote. With keywords
            // ["roofing", "repair"], the quote "Roofing and gutter repair" passes, while a lone
            // "Roofing services" fails on "repair". An empty keyword list always passes.
            if (search.Keywords.Any(k => !ownQuotes.Concat(headingQuotes)
                .Any(q => q.Contains(k, StringComparison.OrdinalIgnoreCase)))) { noFit++; attempts.Add(new(anchor.AbsoluteUri, "Business description did not match the required terms")); continue; }
            var assertions = new List<ProspectAssertion>
            {
                new("pageTitle", page.Title, Metadata.Id, page.Url, page.RetrievedAtUtc, null, "ProviderReported"),
                new("description", page.Text[..Math.Min(page.Text.Length, 8000)], Metadata.Id, page.Url, page.RetrievedAtUtc, null, "ProviderReported"),
                new("sourceTextSha256", evidence.TextSha256, Metadata.Id, page.Url, page.RetrievedAtUtc, null, "ObservedFirstPartyPage")
            };
            if (ownQuotes.Length != 0) assertions.Add(new("ownBusinessSource", string.Join("\n", ownQuotes), Metadata.Id, page.Url, page.RetrievedAtUtc, null, "ObservedFirstPartyPage"));
            if (headingQuotes.Length != 0) assertions.Add(new("offeringHeadingSource", string.Join("\n", headingQuotes), Metadata.Id, page.Url, page.RetrievedAtUtc, null, "ObservedFirstPartyPage"));
            // The [7..] slice drops the seven-character "mailto:" prefix and keeps everything
            // after it.
            foreach (var email in page.ContactRoutes.Where(x =>
                x.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)))
                assertions.Add(new("publishedEmail", email[7..],
                    Metadata.Id, page.Url, page.RetrievedAtUtc, null,
                    "Published"));
            // The contact follow runs only when the main page gave no email, the option is one and
            // a slot remains, so it never pushes reads past the allowance.
            if (!assertions.Any(x => x.Field == "publishedEmail")
                && _contactPagesPerCompany == 1 && used < allowance)
            {
                // Opt-in and intentionally small: at most the run allowance,
                // only same-origin explicit contact routes, and no retry after a failed read.
                string? contactUrl = page.ContactRoutes.FirstOrDefault(value => SameOriginContact(page.Url, value));
                if (contactUrl != null && seenPages.Add(contactUrl))
                {
                    used++;
                    try
                    {
                        var contactPage = await _web.ReadAsync(contactUrl, token).ConfigureAwait(false);
                        // The contact page's final URL must keep the main page's scheme, host and
                        // port and must differ from the main page URL, so a redirect back to the
                        // home page counts as a failure.
                        if (!SameOriginContact(page.Url, contactPage.Url) || string.IsNullOrWhiteSpace(contactPage.Text))
                        { contactFailures++; attempts.Add(new(contactUrl, "Contact page was empty or moved outside the business site")); }
                        else
                        {
                            contactRead++;
                            var emails = contactPage.ContactRoutes.Where(x =>
                                x.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)).ToArray();
                            attempts.Add(new(contactUrl, emails.Length == 0 ? "Read contact page; no published email found" : "Read contact page; published email saved with source"));
                            foreach (string address in emails)
                                assertions.Add(new("publishedEmail", address[7..],
                                    Metadata.Id, contactPage.Url, contactPage.RetrievedAtUtc, null,
                                    "Published"));
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (OperationCanceledException)
                    {
                        // Deadline expiry during the contact read aborts the whole run as
                        // Unavailable. Any other contact read error only counts a contact failure,
                        // and the company is still saved from its main page.
                        throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Unavailable)
                        { NoExternalEffect = true };
                    }
                    catch (Exception) { contactFailures++; attempts.Add(new(contactUrl, "Could not open this contact page")); }
                }
            }
            // The domain doubles as the name, and Website is the final URL after any redirect
            // within the same domain.
            results.Add(new ProspectCompany { ProviderId = Metadata.Id, Domain = domain, Name = domain, Website = page.Url, Assertions = [.. assertions] });
            acceptedDomains.Add(domain);
            attempts.Add(new(anchor.AbsoluteUri, "Saved business with source evidence"));
        }
        // These checks run again after the loop, so a deadline that expired during the last read
        // fails the run instead of returning partial results.
        ct.ThrowIfCancellationRequested();
        if (deadline.IsCancellationRequested)
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Unavailable)
            { NoExternalEffect = true };
        return new ProspectPage<ProspectCompany>(results, null) { DiscoveryCoverage = new(bounded.Length, read, failures, noFit) { ContactPagesRead = contactRead, ContactReadFailures = contactFailures, Attempts = [.. attempts] } };
    }
    /// <summary>
    /// Same origin means equal scheme, host and port plus a different absolute URL. Another path on
    /// the same host qualifies, while a switch from https to http, or to a www subdomain, does not.
    /// </summary>
    private static bool SameOriginContact(string source, string candidate)
        => LeadResearchUrlPolicy.TryGetBusinessUri(source, out var a) && LeadResearchUrlPolicy.TryGetBusinessUri(candidate, out var b)
            && a.Scheme == b.Scheme && a.IdnHost == b.IdnHost && a.Port == b.Port && a.AbsoluteUri != b.AbsoluteUri;
    /// <summary>
    /// Hashes the normalized text as UTF-8 with SHA-256 and returns uppercase hex, the form that
    /// evidence hashes are compared against.
    /// </summary>
    public static string TextHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LeadDiscovery.Normalize(text))));
}
