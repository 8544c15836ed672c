/*
 * Two HTTP-backed prospecting providers turn service JSON into result records whose facts each
 * carry a confidence between 0 and 1 and a cited source. Both rely on the inherited SendAsync,
 * Query, Text, Get, Items and SafeEmail helpers, and treat a null response as "no data" rather
 * than an error. One provider only verifies addresses. The other enriches a company, lists people
 * by domain, finds an address and verifies it, all under one root URL. Each call checks that the
 * service answered for the address or domain that was asked about, and throws or drops the answer
 * when it did not.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SydeTor.Agent.Prospecting;

public sealed class ZeroBounceProspectingProvider : ProspectProviderHttp, IEmailVerificationProvider
{
    const string Endpoint = "https://api.zerobounce.net/v2/validate";
    public override ProspectProviderMetadata Metadata { get; } = new("zerobounce", "ZeroBounce", ProspectCapability.EmailVerification, "https://www.zerobounce.net/docs/email-validation-api-quickstart/", "Real-time SMTP validation plus spam-trap, abuse, do-not-mail, disposable, and catch-all filtering for sub-2% bounce rates.", "1 credit per email check", 1, 600, 1, ["Email"], "Customer must review the provider agreement before export or redistribution.");

    public ZeroBounceProspectingProvider(HttpClient client) : base(client) { }

    public async Task<ProspectEmailResult> VerifyEmailAsync(string email, string credential, CancellationToken ct = default)
    {
        var normalized = SafeEmail(email?.Trim()) ?? throw new ArgumentException("A valid email address is required.", nameof(email));
        // The key travels in the query string here and no header name is passed to SendAsync,
        // whereas every Hunter call passes "X-Api-Key".
        var url = Query(Endpoint, ("api_key", credential), ("email", normalized), ("ip_address", ""));
        var response = await SendAsync(HttpMethod.Get, url, credential, null, null, ct).ConfigureAwait(false);
        // An absent response yields status "Unknown" with no address, confidence or assertions
        // instead of an exception.
        if (response is null) return new ProspectEmailResult(null, "Unknown", Metadata.Id, null, []);
        var error = Text(response.Value, "error");
        if (!string.IsNullOrWhiteSpace(error))
        {
            // Any non-blank error text aborts the call; the message is mapped to an error category
            // by a helper shared with another provider class.
            var category = MillionVerifierProspectingProvider.ClassifyProviderErrorMessage(error);
            throw new ProspectProviderException(Metadata.Id, category);
        }

        // A missing or unparseable returned address falls back to the requested one and passes;
        // only a different valid address throws.
        if (!string.Equals(SafeEmail(Text(response.Value, "address")) ?? normalized, normalized, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse);
        }

        var status = Text(response.Value, "status")?.Trim().ToLowerInvariant() ?? "unknown";
        var subStatus = Text(response.Value, "sub_status")?.Trim().ToLowerInvariant() ?? string.Empty;
        // Arm order matters: role-based sub-statuses are caught before plain "valid", and the
        // disposable/toxic test only runs for statuses not matched above, so "unknown" with
        // "toxic_domain" gives Invalid at 0.0, while "valid" with a disposable sub-status still
        // gives Verified.
        var (mapped, confidence) = status switch
        {
            "valid" when subStatus is "role_based" or "role_based_catch_all" => ("RoleAccount", 0.65),
            "valid" => ("Verified", 0.98),
            "catch-all" => ("CatchAll", 0.55),
            "invalid" or "spamtrap" or "abuse" or "do_not_mail" => ("Invalid", 0.0),
            _ when subStatus.Contains("disposable") || subStatus.Contains("toxic") => ("Invalid", 0.0),
            _ => ("Unknown", 0.30)
        };
        // Exactly one assertion is produced, and it repeats the mapped status and confidence of
        // the result.
        var assertions = new ProspectAssertion[] { new("Email", normalized, Metadata.Id, EvidenceReference(Endpoint, normalized), DateTimeOffset.UtcNow, confidence, mapped) };
        return new(normalized, mapped, Metadata.Id, confidence, assertions);
    }
}

public sealed class HunterProspectingProvider(HttpClient client) : ProspectProviderHttp(client), ICompanyEnrichmentProvider, IPersonDiscoveryProvider, IEmailDiscoveryProvider, IEmailVerificationProvider
{
    const string Root = "https://api.hunter.io/v2/";
    public override ProspectProviderMetadata Metadata { get; } = new("hunter", "Hunter", ProspectCapability.CompanyEnrichment | ProspectCapability.PersonDiscovery | ProspectCapability.EmailDiscovery | ProspectCapability.EmailVerification,
        "https://hunter.io/api-documentation/v2", "Plan quotas apply. Domain results are published mailboxes; accept-all is not verified. Email verification can return Pending.",
        "Hunter credit (operation dependent)", null, 500, 100, ["Domain", "Name", "Email"], "Customer must review the provider agreement before export or redistribution.");

    /// <summary>
    /// Returns null when there is no response, the returned domain does not match, or the name is
    /// missing or empty, so callers never get a company keyed to another domain.
    /// </summary>
    public async Task<ProspectCompany?> EnrichCompanyAsync(string domain, string credential, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        var response = await SendAsync(HttpMethod.Get, Query(Root + "companies/find", ("domain", domain)), credential, null, "X-Api-Key", ct);
        if (response is null) return null;
        var data = Get(response.Value, "data");
        var returnedDomain = Text(data, "domain");
        if (returnedDomain is null || !MatchesDomain(returnedDomain, domain)) return null;
        var name = Text(data, "name");
        if (name is null || name.Length == 0) return null;
        var industry = Text(data, "category", "industry");
        var employees = Int(data, "metrics", "employees");
        // Domain and Website come from the normalized input, not from the service's domain field.
        return new ProspectCompany
        {
            ProviderId = Metadata.Id, ProviderRecordId = Text(data, "id"), Name = name, Domain = domain, Website = "https://" + domain,
            Industry = industry, Employees = employees, Location = Text(data, "location"), MetadataJson = RecordMetadata(data),
            Assertions = Assertions(
                Root + "companies/find",
                Text(data, "id") + "@" + domain,
                ("Name", name),
                ("Domain", domain),
                ("Industry", industry),
                ("Employees", employees?.ToString()),
                ("Location", Text(data, "location")),
                ("Description", Text(data, "description")))
        };
    }

    public async Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(string domain, IReadOnlyList<string> titles, string credential, string? cursor = null, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        // The cursor is the decimal offset from the previous page: null means 0, while non-numeric
        // or negative text throws.
        int offset;
        if (cursor is null) offset = 0;
        else if (!int.TryParse(cursor, out offset) || offset < 0) throw new ArgumentException("Invalid offset.");
        var publicData = await SendAsync(HttpMethod.Get, Query(Root + "domain-search", ("domain", domain), ("limit", "100"), ("offset", offset.ToString()), ("type", "personal")), credential, null, "X-Api-Key", ct);
        if (publicData is null) return new ProspectPage<ProspectPerson>([], null, null);
        var data = Get(publicData.Value, "data");
        var returnedDomain = Text(data, "domain");
        // A mismatched domain ends paging with an empty page and no total, exactly like a missing
        // response.
        if (returnedDomain is null || !MatchesDomain(returnedDomain, domain)) return new ProspectPage<ProspectPerson>([], null, null);
        var emails = Items(data, "emails").ToArray();
        // Filtering runs after the page is fetched, so a page can hold fewer than 100 people, or
        // none, while further pages remain. Entries without a first or last name are dropped, and
        // when titles are given a person with no position never matches.
        var people = emails.Select(x =>
                {
                    var first = Text(x, "first_name");
                    var last = Text(x, "last_name");
                    var email = SafeEmail(Text(x, "value"));
                    var position = Text(x, "position");
                    var assertions = EmailAssertions(x, email, "ProviderReported", Root + "domain-search");
                    return new ProspectPerson
                    {
                        ProviderId = Metadata.Id, FirstName = first, LastName = last, Name = string.Join(" ", new[] { first, last }.Where(g => !string.IsNullOrEmpty(g))),
                        CompanyDomain = domain, Title = position, Email = email, EmailStatus = Text(x, "verification", "status") ?? "Unknown",
                        Assertions = assertions, MetadataJson = RecordMetadata(x)
                    };
                }).Where(x => x.Name.Length > 0 && (titles.Count == 0 || titles.Any(t => x.Title?.Contains(t, StringComparison.OrdinalIgnoreCase) == true))).ToArray();
        var documentedTotal = Long(publicData.Value, "meta", "results"); // Hunter domain-search total results (documented meta.results).
        // Paging is driven by the raw email count, not the filtered count. At offset 200 with 100
        // emails, a total of 300 gives 300 < 300, so null and paging stops. A total of 350 gives
        // "300". An unknown total continues after any full page.
        var nextOffset = emails.Length == 100 && (documentedTotal is null || offset + emails.Length < documentedTotal) ? (offset + 100).ToString() : null;
        return new(people, nextOffset, documentedTotal);
    }

    public async Task<ProspectEmailResult> FindEmailAsync(ProspectPerson person, string credential, CancellationToken ct = default)
    {
        var domain = NormalizeDomain(person.CompanyDomain ?? "");
        // Either a non-blank Name or both FirstName and LastName must be present.
        if (string.IsNullOrWhiteSpace(person.Name) && (string.IsNullOrWhiteSpace(person.FirstName) || string.IsNullOrWhiteSpace(person.LastName))) throw new ArgumentException("A full name is required for email discovery.");
        var url = Query(Root + "email-finder", ("domain", domain), ("first_name", person.FirstName), ("last_name", person.LastName), ("full_name", string.IsNullOrWhiteSpace(person.Name) ? null : person.Name));
        var response = await SendAsync(HttpMethod.Get, url, credential, null, "X-Api-Key", ct);
        if (response is null) return new ProspectEmailResult(null, "Unknown", Metadata.Id, null, []);
        var data = Get(response.Value, "data");
        var returned = SafeEmail(Text(data, "email"));
        // A found address at another domain is discarded but the status and score are still
        // returned. Split('@')[1] relies on SafeEmail output containing '@'.
        if (returned is not null && !MatchesDomain(returned.Split('@')[1], domain)) returned = null;
        var status = Text(data, "verification", "status") ?? "Unknown";
        // The result confidence scales the service's 0–100 score, so 85 becomes 0.85. The
        // assertions instead scale the separate "confidence" field.
        return new ProspectEmailResult(returned, status, Metadata.Id, Int(data, "score") is { } score ? score / 100.0 : null,
            EmailAssertions(data, returned, status, Root + "email-finder"));
    }

    public async Task<ProspectEmailResult> VerifyEmailAsync(string email, string credential, CancellationToken ct = default)
    {
        // Unlike the other provider, the input is only checked, not trimmed, so the exact caller
        // string is sent, compared and returned.
        if (SafeEmail(email) is null) throw new ArgumentException("A valid email address is required.");
        var response = await SendAsync(HttpMethod.Get, Query(Root + "email-verifier", ("email", email)), credential, null, "X-Api-Key", ct);
        if (response is null) return new ProspectEmailResult(null, "Unknown", Metadata.Id, null, []);
        var data = Get(response.Value, "data");
        var returned = SafeEmail(Text(data, "email"));
        // A missing returned address also fails this comparison and throws.
        if (!string.Equals(email, returned, StringComparison.OrdinalIgnoreCase)) throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse);
        var status = Text(data, "status") ?? "Unknown";
        return new ProspectEmailResult(email, status, Metadata.Id, Int(data, "score") is { } score ? score / 100.0 : null,
            EmailAssertions(data, email, status, Root + "email-verifier"));
    }

    /// <summary>Hunter exposes source URIs (source.uri), not the original evidence body. Each source URI remains independently cited; we never invent uncited excerpts.</summary>
    private ProspectAssertion[] EmailAssertions(JsonElement data, string? email, string status, string sourceEndpoint)
    {
        // Without an address nothing can be asserted, so no evidence is produced.
        if (email is null) return [];
        // Only absolute http or https URIs survive; the null-forgiving mark is sound because
        // TryCreate fails on null.
        var sources = Items(data, "sources").Select(x => Text(x, "uri")).Where(x => Uri.TryCreate(x, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https")).Select(x => x!).ToArray();
        // One assertion is emitted per cited source; with no usable sources a single assertion
        // cites the queried endpoint instead.
        return (sources.Length == 0 ? [EvidenceReference(sourceEndpoint, email)] : sources).Select(x => new ProspectAssertion("Email", email, Metadata.Id, x, DateTimeOffset.UtcNow, Int(data, "confidence") is { } c ? c / 100.0 : null, status)).ToArray();
    }
}
