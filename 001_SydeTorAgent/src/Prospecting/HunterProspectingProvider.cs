/*
 * Wraps four Hunter v2 endpoints behind the agent's prospecting interfaces: company lookup, paged
 * people search by domain, email finding and email verification. Each method normalizes its input
 * and sends a GET through the inherited SendAsync, passing the credential with the header name
 * X-Api-Key. A null JSON result becomes an empty or Unknown answer. Responses are checked against
 * the requested domain or email before any record is built, and found or verified emails carry
 * evidence built by EmailAssertions.
 */
namespace SydeTor.Agent.Prospecting;

public sealed class HunterProspectingProvider(HttpClient client) : ProspectProviderHttp(client), ICompanyEnrichmentProvider, IProspectingProvider, IPersonDiscoveryProvider, IEmailDiscoveryProvider, IEmailVerificationProvider
{
    private const string Root = "https://api.hunter.io/v2/";
    public override ProspectProviderMetadata Metadata { get; } = new("hunter", "Hunter", ProspectCapability.CompanyEnrichment | ProspectCapability.PersonDiscovery | ProspectCapability.EmailDiscovery | ProspectCapability.EmailVerification,
        "https://hunter.io/api-documentation/v2", "Plan quotas apply. Domain results are published mailboxes; accept-all is not verified. Email verification can return Pending.", "Hunter credit (operation dependent)", null, 500, 100, ["Domain", "Name", "Email"], "Customer must review the provider agreement before export or redistribution.");

    public async Task<ProspectCompany?> EnrichCompanyAsync(string domain, string? credential, CancellationToken ct = default)
    {
        // The normalized value is sent in the query, compared against the returned domain and
        // stored on the record, so normalizing first keeps these three consistent.
        domain = NormalizeDomain(domain);
        var json = await SendAsync(HttpMethod.Get, Query($"{Root}companies/find", ("domain", domain)), credential, null, "X-Api-Key", ct);
        if (json is null) return null;
        var data = Get(json.Value, "data");
        var returned = Text(data, "domain");
        // A response for a different domain than the one requested is discarded rather than
        // credited to this company, and a company with no name also yields null.
        if (returned is null || !MatchesDomain(returned, domain)) return null;
        var name = Text(data, "name");
        if (name is null || name.Length == 0) return null;
        var industry = Text(data, "category", "industry");
        var employees = Int(data, "metrics", "employees");
        return new ProspectCompany
        {
            ProviderId = Metadata.Id,
            ProviderRecordId = Text(data, "id"),
            Name = name,
            Domain = domain,
            Website = $"https://{domain}",
            Industry = industry,
            Employees = employees,
            Location = Text(data, "location"),
            MetadataJson = RecordMetadata(data),
            Assertions = Assertions($"{Root}companies/find", $"{Text(data, "id")}@{domain}",
                ("Name", name), ("Domain", domain), ("Industry", industry), ("Employees", employees?.ToString()),
                ("Location", Text(data, "location")), ("Description", Text(data, "description")))
        };
    }
    public async Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(string domain, IReadOnlyList<string> titles, string? credential, string? cursor = null, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        // A null cursor starts at offset 0 and "200" resumes at 200, while "-5" or "abc" throws
        // ArgumentException instead of quietly restarting.
        var offset = cursor is null ? 0 : int.TryParse(cursor, out var parsed) && parsed >= 0 ? parsed : throw new ArgumentException("Invalid offset.");
        var json = await SendAsync(HttpMethod.Get, Query($"{Root}domain-search", ("domain", domain), ("limit", "100"), ("offset", offset.ToString()), ("type", "personal")), credential, null, "X-Api-Key", ct);
        if (json is null) return new ProspectPage<ProspectPerson>([], null);
        var data = Get(json.Value, "data");
        var returned = Text(data, "domain");
        if (returned is null || !MatchesDomain(returned, domain)) return new ProspectPage<ProspectPerson>([], null);
        // The rows are materialized once, so their raw count drives paging no matter how many
        // people the filtering below removes.
        var rows = Items(data, "emails").ToArray();
        // Rows with neither a first nor a last name are dropped. When titles is non-empty, a
        // person is kept only if their position contains one of the titles, ignoring case, and a
        // missing position never matches.
        var people = rows.Select(x =>
        {
            var first = Text(x, "first_name");
            var last = Text(x, "last_name");
            var email = SafeEmail(Text(x, "value"));
            var position = Text(x, "position");
            var assertions = EmailAssertions(x, email, "ProviderReported", $"{Root}domain-search");
            return new ProspectPerson { ProviderId = Metadata.Id, FirstName = first, LastName = last, Name = string.Join(" ", new[] { first, last }.Where(part => !string.IsNullOrEmpty(part))!), CompanyDomain = domain, Title = position, Email = email, EmailStatus = Text(x, "verification", "status") ?? "Unknown", Assertions = assertions, MetadataJson = RecordMetadata(x) };
        }).Where(x => x.Name.Length > 0 && (titles.Count == 0 || titles.Any(t => x.Title?.Contains(t, StringComparison.OrdinalIgnoreCase) == true))).ToArray();
        var total = Long(json.Value, "meta", "results");
        // A next page is offered only when this page came back full with 100 rows and the reported
        // total, if there is one, exceeds what has been read. At offset 0 with 100 rows and a
        // total of 250, the cursor is "100"; at offset 200 with 50 rows, it is null. Because of
        // filtering, a page can hold fewer people than rows without being the last page.
        string? nextCursor = rows.Length == 100 && (total is null || (offset + rows.Length) < total) ? (offset + 100).ToString() : null;
        return new ProspectPage<ProspectPerson>(people, nextCursor, total);
    }
    public async Task<ProspectEmailResult> FindEmailAsync(ProspectPerson person, string? credential, CancellationToken ct = default)
    {
        var domain = NormalizeDomain(person.CompanyDomain ?? "");
        // Either a non-blank Name or both FirstName and LastName must be present, otherwise the
        // call fails before any request is sent.
        if (string.IsNullOrWhiteSpace(person.Name) && (string.IsNullOrWhiteSpace(person.FirstName) || string.IsNullOrWhiteSpace(person.LastName)))
            throw new ArgumentException("A full name is required for email discovery.");
        var first = person.FirstName;
        var last = person.LastName;
        var url = Query($"{Root}email-finder", ("domain", domain), ("first_name", first), ("last_name", last), ("full_name", string.IsNullOrWhiteSpace(person.Name) ? null : person.Name));
        var json = await SendAsync(HttpMethod.Get, url, credential, null, "X-Api-Key", ct);
        if (json is null) return new ProspectEmailResult(null, "Unknown", Metadata.Id, null, []);
        var data = Get(json.Value, "data");
        var email = SafeEmail(Text(data, "email"));
        // An address on a different domain is dropped, but the response's status and score are
        // still reported.
        if (email is not null && !MatchesDomain(email.Split('@')[1], domain)) email = null;
        var status = Text(data, "verification", "status") ?? "Unknown";
        // The score is divided by 100, so 87 becomes 0.87, and it stays null when the response has
        // none.
        return new ProspectEmailResult(email, status, Metadata.Id, Int(data, "score") is { } score ? score / 100d : null, EmailAssertions(data, email, status, $"{Root}email-finder"));
    }
    public async Task<ProspectEmailResult> VerifyEmailAsync(string email, string? credential, CancellationToken ct = default)
    {
        if (SafeEmail(email) is null) throw new ArgumentException("A valid email address is required.");
        var json = await SendAsync(HttpMethod.Get, Query($"{Root}email-verifier", ("email", email)), credential, null, "X-Api-Key", ct);
        if (json is null) return new ProspectEmailResult(null, "Unknown", Metadata.Id, null, []);
        var data = Get(json.Value, "data");
        var returnedEmail = SafeEmail(Text(data, "email"));
        // A verification must not report on a different address, so a mismatch, including a
        // missing or invalid returned email, raises InvalidResponse.
        if (!string.Equals(email, returnedEmail, StringComparison.OrdinalIgnoreCase))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse);
        var status = Text(data, "status") ?? "Unknown";
        return new ProspectEmailResult(email, status, Metadata.Id, Int(data, "score") is { } score ? score / 100d : null, EmailAssertions(data, email, status, $"{Root}email-verifier"));
    }
    /// <summary>
    /// Builds one Email assertion for each absolute http or https source URI in the response. When
    /// there are no usable sources it builds a single assertion citing EvidenceReference for the
    /// endpoint, and when email is null it builds none. Confidence is divided by 100 like the
    /// score, and every assertion carries the same status.
    /// </summary>
    private ProspectAssertion[] EmailAssertions(System.Text.Json.JsonElement data, string? email, string status, string sourceEndpoint)
        => email is null ? [] : Items(data, "sources").Select(x => Text(x, "uri")).Where(x => x is not null && Uri.TryCreate(x, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https").Select(x => (string?)x!)
            .DefaultIfEmpty(EvidenceReference(sourceEndpoint, email))
            .Select(x => new ProspectAssertion("Email", email, Metadata.Id, x, DateTimeOffset.UtcNow, Int(data, "confidence") is { } confidence ? confidence / 100d : null, status)).ToArray();
}
