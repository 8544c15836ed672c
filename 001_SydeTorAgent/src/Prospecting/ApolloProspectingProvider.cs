/*
 * Queries the Apollo REST API for company search, company enrichment, people search and person
 * matching, and turns each JSON record into prospect models with per-field assertions that cite
 * the endpoint they came from. Every public method sends through the shared SendAsync with the
 * credential in the X-Api-Key header, and a null response becomes an empty page or a null result
 * rather than an exception. Email lookup and technology lookup issue no requests of their own:
 * they reuse person matching and company enrichment. Company and Person are the only places raw
 * JSON is mapped, and they drop any record whose domain cannot be normalized.
 */
namespace SydeTor.Agent.Prospecting;

public sealed class ApolloProspectingProvider : ProspectProviderHttp, ICompanyDiscoveryProvider
    , ICompanyEnrichmentProvider, IPersonDiscoveryProvider, IPersonEnrichmentProvider
    , IEmailDiscoveryProvider, ITechnologyIntelligenceProvider
{
    private const string Root = "https://api.apollo.io/api/v1/";

    public ApolloProspectingProvider(System.Net.Http.HttpClient client) : base(client)
    {
    }

    public override ProspectProviderMetadata Metadata { get; } = new(
        "apollo", "Apollo", ProspectCapability.CompanyDiscovery | ProspectCapability.CompanyEnrichment | ProspectCapability.PersonDiscovery | ProspectCapability.PersonEnrichment | ProspectCapability.EmailDiscovery | ProspectCapability.Technologies,
        "https://docs.apollo.io/reference/organization-search",
        "Endpoint-scoped API key and eligible account required. People search is redacted; enrichment consumes additional credits. No phone or personal-email reveal requested.",
        "Apollo credit", 1, null, 100, ["Keywords", "Locations", "MinEmployees", "MaxEmployees", "Technologies", "Titles", "ExcludedDomains"],
        "Customer must review the provider agreement before export or redistribution.");

    public async Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(ProspectSearchSpec search, string credential, string? cursor = null, CancellationToken ct = default)
    {
        search.Validate();
        // The cursor is read through Page with 500 as its limit, and the page size is capped at
        // 100 whatever Limit the search asks for.
        var page = Page(cursor, 500); var size = Math.Min(100, search.Limit);
        var body = new Dictionary<string, object?> { ["page"] = page, ["per_page"] = size };
        if (search.Keywords.Length > 0) body["q_organization_keyword_tags"] = search.Keywords;
        if (search.Locations.Length > 0) body["organization_locations"] = search.Locations;
        // Requests with two or more technologies are refused here before anything is sent, because
        // the single filter below matches any of the listed technologies and would silently widen
        // the search.
        if (search.Technologies.Length > 1) throw new ArgumentException("Apollo company search supports any-of technology filtering. Use a single technology or qualify all-of matches after enrichment.");
        if (search.Technologies.Length > 0) body["currently_using_any_of_technology_uids"] = search.Technologies;
        // This overwrites the keyword tags set above with keywords plus industries, so both lists
        // end up in one filter rather than industries replacing keywords.
        if (search.Industries.Length > 0) body["q_organization_keyword_tags"] = search.Keywords.Concat(search.Industries).ToArray();
        if (search.ExcludedIndustries.Length > 0) body["q_not_organization_keyword_tags"] = search.ExcludedIndustries;
        // Revenue bounds are sent only for the ends that are set, so a search with only MinRevenue
        // sends a range holding just "min".
        if (search.MinRevenue != null || search.MaxRevenue != null) { var revenue = new Dictionary<string, decimal>(); if (search.MinRevenue is { } min) revenue["min"] = min; if (search.MaxRevenue is { } max) revenue["max"] = max; body["revenue_range"] = revenue; }
        // Open employee bounds are filled with 1 and 1000000, so MinEmployees 50 with no maximum
        // is sent as "50,1000000".
        if (search.MinEmployees != null || search.MaxEmployees != null)
            body["organization_num_employees_ranges"] = new[] { $"{search.MinEmployees ?? 1},{search.MaxEmployees ?? 1000000}" };
        if (search.ExcludedDomains.Length > 0) body["not_organization_websites_list"] = search.ExcludedDomains;
        var response = await SendAsync(HttpMethod.Post, Root + "mixed_companies/search", credential, body, "X-Api-Key", ct);
        if (response is null) return new([]);
        var raw = Items(response.Value, "organizations").ToArray();
        // Records that Company rejects, for lack of a usable domain or name, are dropped from the
        // page; total still counts them.
        var items = raw.Select(x => Company(x, Root + "mixed_companies/search")).Where(x => x is not null).Cast<ProspectCompany>().ToArray();
        var total = Long(response.Value, "pagination", "total_entries");
        // A next cursor is issued only for a full page below page 500 with more entries left: with
        // size 100, page 3 and total 250, 300 < 250 fails, so the cursor is null.
        return new(items, raw.Length == size && page < 500 && (total is null || page * size < total) ? (page + 1).ToString() : null, total);
    }

    public async Task<ProspectCompany?> EnrichCompanyAsync(string domain, string credential, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        var response = await SendAsync(HttpMethod.Get, Query(Root + "organizations/enrich", ("domain", domain)), credential, null, "X-Api-Key", ct);
        var result = response is null ? null : Company(Get(response.Value, "organization"), Root + "organizations/enrich");
        // A company is returned only if its domain matches the requested one, so an enrichment
        // that resolves to another organization yields null.
        return result is not null && MatchesDomain(result.Domain, domain) ? result : null;
    }

    public async Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(string domain, IReadOnlyList<string> titles, string credential, string? cursor = null, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain); var page = Page(cursor, 500);
        // The page size is fixed at 100 here, and the cursor, the 500-page cap and the next-cursor
        // rule follow SearchCompaniesAsync; the total is read from a top-level total_entries.
        var response = await SendAsync(HttpMethod.Post, Root + "mixed_people/api_search", credential, new { q_organization_domains_list = new[] { domain }, person_titles = titles, page, per_page = 100 }, "X-Api-Key", ct);
        if (response is null) return new([]);
        var raw = Items(response.Value, "people").ToArray();
        var items = raw.Select(x => Person(x, domain, Root + "mixed_people/api_search")).Where(x => x is not null).Cast<ProspectPerson>().ToArray();
        var total = Long(response.Value, "total_entries");
        return new(items, raw.Length == 100 && page < 500 && (total is null || page * 100 < total) ? (page + 1).ToString() : null, total);
    }

    public async Task<ProspectPerson?> EnrichPersonAsync(ProspectPerson person, string credential, CancellationToken ct = default)
    {
        // A stored Apollo record id is used only when the person came from this provider;
        // otherwise the request must carry a LinkedIn URL or a name plus company domain.
        var ownId = person.ProviderId == Metadata.Id && !string.IsNullOrWhiteSpace(person.ProviderRecordId);
        if (!ownId && person.LinkedInUrl is null && (string.IsNullOrEmpty(person.Name) || person.CompanyDomain is null))
            throw new ArgumentException("A person identifier or name and company domain is required.");
        // Personal-email and phone reveal are always switched off in the request.
        var body = new Dictionary<string, object?> { ["reveal_personal_emails"] = false, ["reveal_phone_number"] = false };
        if (ownId) body["id"] = person.ProviderRecordId;
        else
        {
            if (person.LinkedInUrl is not null) body["linkedin_url"] = person.LinkedInUrl;
            if (person.FirstName is not null) body["first_name"] = person.FirstName;
            if (person.LastName is not null) body["last_name"] = person.LastName;
            // The full name is added only when first or last name is missing, so split names take
            // priority.
            if ((string.IsNullOrWhiteSpace(person.FirstName) || string.IsNullOrWhiteSpace(person.LastName)) && !string.IsNullOrWhiteSpace(person.Name))
                body["name"] = person.Name;
            if (person.CompanyDomain is not null)
                body["domain"] = NormalizeDomain(person.CompanyDomain);
        }
        var response = await SendAsync(HttpMethod.Post, Root + "people/match", credential, body, "X-Api-Key", ct);
        // Matches that Apollo reports with "none" or "low" confidence are treated the same as no
        // match.
        if (response is null || Text(response.Value, "match_confidence") is "none" or "low") return null;
        var result = Person(Get(response.Value, "person"), source: Root + "people/match");
        // The && groups bind before ||, so the match is rejected if it is missing, carries a
        // different id than the one asked for, fails MatchesPerson, or lacks or contradicts a
        // company domain the caller supplied.
        return result is null || ownId && result.ProviderRecordId != person.ProviderRecordId || !MatchesPerson(person, result)
            || person.CompanyDomain is not null && (result.CompanyDomain is null || !MatchesDomain(result.CompanyDomain, person.CompanyDomain)) ? null : result;
    }

    public async Task<ProspectEmailResult> FindEmailAsync(ProspectPerson person, string credential, CancellationToken ct = default)
    {
        // Email lookup is a full person match, so it costs the same as enrichment and inherits all
        // of its rejection rules; when nothing matches, the status is "Unknown".
        var result = await EnrichPersonAsync(person, credential, ct);
        return new(result?.Email, result?.EmailStatus ?? "Unknown", Metadata.Id, null, result?.Assertions ?? []);
    }

    public async Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(string domain, string credential, CancellationToken ct = default) =>
        (await EnrichCompanyAsync(domain, credential, ct))?.Technologies ?? [];

    private ProspectCompany? Company(System.Text.Json.JsonElement value, string source)
    {
        // website_url is used only when primary_domain is absent, and a value that NormalizeDomain
        // rejects drops the whole record instead of failing the page.
        var domain = Text(value, "primary_domain") ?? Text(value, "website_url"); if (domain is null) return null;
        try { domain = NormalizeDomain(domain); } catch (ArgumentException) { return null; }
        var name = Text(value, "name");
        if (string.IsNullOrWhiteSpace(name)) return null;
        var industry = Text(value, "industry"); var employees = Int(value, "estimated_num_employees");
        // Missing or empty parts are skipped, so a record with only a country gives "Germany" with
        // no stray commas.
        var location = string.Join(", ", new[] { Text(value, "city"), Text(value, "state"), Text(value, "country") }.Where(x => !string.IsNullOrEmpty(x)));
        var revValue = Get(value, "annual_revenue");
        // Revenue is taken only when the JSON value is a number; a string or null leaves it unset.
        decimal? revenue = revValue.ValueKind == System.Text.Json.JsonValueKind.Number && revValue.TryGetDecimal(out var rv) ? rv : null;
        var endpointSource = source;
        // A missing id makes the record key "@" plus the domain, because string concatenation
        // treats null as empty.
        var assertions = Assertions(endpointSource, Text(value, "id") + "@" + domain,
            ("Name", name), ("Domain", domain), ("Industry", industry), ("Employees", employees?.ToString()),
            ("Location", location), ("Description", Text(value, "short_description")), ("Revenue", revenue?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return new()
        {
            ProviderId = Metadata.Id, ProviderRecordId = Text(value, "id"), Name = name,
            Domain = domain, Website = "https://" + domain, Industry = industry, Employees = employees,
            Location = location, Revenue = revenue,
            Technologies = Items(value, "current_technologies")
                .Where(x => Text(x, "name") is { Length: > 0 })
                .Select(x => new ProspectTechnology(Text(x, "name"), Text(x, "category"), Metadata.Id,
                    EvidenceReference(endpointSource, (Text(value, "id") ?? domain) + ":technology:" + (Text(x, "uid") ?? Text(x, "name"))), DateTimeOffset.UtcNow))
                .DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(500).ToArray(),
            Assertions = [.. assertions, .. FundingAssertions(value, source, domain)],
            MetadataJson = RecordMetadata(value)
        };
    }

    /// <summary>
    /// Emits one Signal.Funding assertion for each usable funding event, falling back to the
    /// latest-round fields only when no event qualified.
    /// </summary>
    private IEnumerable<ProspectAssertion> FundingAssertions(System.Text.Json.JsonElement value, string endpoint, string domain)
    {
        var now = DateTimeOffset.UtcNow; var found = false;
        foreach (var item in Items(value, "funding_events").Take(100))
        {
            // Dates without an offset are read as UTC, and dates that cannot be parsed or lie in
            // the future are skipped.
            if (!DateTimeOffset.TryParse(Text(item, "date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var observed) || observed > now) continue;
            var type = Text(item, "type"); if (string.IsNullOrEmpty(type)) continue;
            var rawUrl = Text(item, "news_url");
            // The news link is cited only when it is an absolute http or https URL with no user
            // info; otherwise a synthetic evidence reference keyed by the record id or domain and
            // the event id or date is used.
            var sourceUrl = rawUrl is { Length: > 0 } r && Uri.TryCreate(r, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && string.IsNullOrEmpty(uri.UserInfo) ? r
                : EvidenceReference(endpoint, (Text(value, "id") ?? domain) + ":funding:" + (Text(item, "id") ?? observed.ToString("O")));
            var amount = Get(item, "amount");
            // A string amount is kept as written and a numeric one as its raw JSON text, so no
            // precision is lost by converting it to decimal.
            var data = System.Text.Json.JsonSerializer.Serialize(new { stage = type, amount = amount.ValueKind is System.Text.Json.JsonValueKind.String ? amount.GetString() : amount.ValueKind is System.Text.Json.JsonValueKind.Number ? amount.GetRawText() : null, currency = Text(item, "currency"), date = observed.ToString("O") });
            found = true;
            yield return new("Signal.Funding", data, Metadata.Id, sourceUrl, now, null, "ProviderReported", observed);
        }
        if (!found && DateTimeOffset.TryParse(Text(value, "latest_funding_round_date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var latest)
            && latest <= now && Text(value, "latest_funding_stage") is { Length: > 0 } stage)
        {
            var data = System.Text.Json.JsonSerializer.Serialize(new { stage, date = latest.ToString("O") });
            yield return new("Signal.Funding", data, Metadata.Id,
                EvidenceReference(endpoint, (Text(value, "id") ?? domain) + ":funding:" + latest.ToString("O")), now, null, "ProviderReported", latest);
        }
    }

    private ProspectPerson? Person(System.Text.Json.JsonElement value, string? searchedDomain = null, string? source = null)
    {
        var id = Text(value, "id"); var first = Text(value, "first_name"); var last = Text(value, "last_name");
        // When "name" is absent, the name is built from first and last name, skipping whichever is
        // empty.
        var name = Text(value, "name") ?? string.Join(" ", new[] { first, last }.Where(x => !string.IsNullOrEmpty(x)));
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(name)) return null;
        var companyDomain = Text(value, "organization", "primary_domain");
        // A domain that NormalizeDomain rejects drops the person, while a missing domain takes the
        // searched domain, or stays null when there is none.
        if (companyDomain is not null) try { companyDomain = NormalizeDomain(companyDomain); } catch (ArgumentException) { return null; }
        if (searchedDomain is not null) { if (companyDomain is null) companyDomain = searchedDomain; else if (!MatchesDomain(companyDomain, searchedDomain)) return null; }
        var email = SafeEmail(Text(value, "email")); var title = Text(value, "title");
        return new()
        {
            ProviderId = Metadata.Id, ProviderRecordId = id, Name = name, FirstName = first, LastName = last,
            CompanyDomain = companyDomain, Title = title, Email = email, EmailStatus = Text(value, "email_status"),
            LinkedInUrl = Text(value, "linkedin_url"),
            Assertions = Assertions(source ?? Root + "people/match", id ?? name + "@" + companyDomain, ("Name", name), ("Title", title), ("Email", email), ("CompanyDomain", companyDomain)),
            MetadataJson = RecordMetadata(value)
        };
    }
}
