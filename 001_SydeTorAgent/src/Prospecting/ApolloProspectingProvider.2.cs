/*
 * Queries the Apollo REST API for companies, people, emails and technologies, and maps the JSON
 * replies into prospect records that carry provider assertions. Each public method builds a
 * request body or query, calls SendAsync with the credential in the X-Api-Key header, and turns a
 * null reply into an empty page or a null result. Company and Person do the mapping and drop
 * records whose domain or identity cannot be read. FindEmailAsync and GetTechnologiesAsync make no
 * calls of their own: they reuse person and company enrichment.
 */
using System.Net.Http;
using System.Text.Json;

namespace SydeTor.Agent.Prospecting;

/// <summary>
/// Documented Apollo company discovery, enrichment, person search, and person enrichment.
/// </summary>
public sealed class ApolloProspectingProvider(HttpClient client) : ProspectProviderHttp(client),
    ICompanyDiscoveryProvider, ICompanyEnrichmentProvider, IPersonDiscoveryProvider, IPersonEnrichmentProvider, IEmailDiscoveryProvider, ITechnologyIntelligenceProvider
{
    /// <summary>
    /// Every endpoint path is appended to this root, and the same joined string is also passed on
    /// as the evidence source for assertions.
    /// </summary>
    private const string Root = "https://api.apollo.io/api/v1/";
    /// <summary>
    /// Declares a cost of one Apollo credit per call and a page limit of 100, which matches the
    /// page size the search methods send.
    /// </summary>
    public override ProspectProviderMetadata Metadata { get; } = new("apollo", "Apollo", ProspectCapability.CompanyDiscovery | ProspectCapability.CompanyEnrichment | ProspectCapability.PersonDiscovery | ProspectCapability.PersonEnrichment | ProspectCapability.EmailDiscovery | ProspectCapability.TechnologyIntelligence | ProspectCapability.IndustryFilter,
        "https://docs.apollo.io/reference/organization-search",
        "Endpoint-scoped API key and eligible account required. People search is redacted; enrichment consumes additional credits. No phone or personal-email reveal requested.",
        "Apollo credit", 1m, MaximumPageLimit: 100,
        SupportedSearchFilters: ["Keywords", "Locations", "MinEmployees", "MaxEmployees", "Technologies", "Titles", "ExcludedDomains"],
        LicensingNote: "Customer must review the provider agreement before export or redistribution.");

    public async Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(ProspectSearchSpec search, string credential, string? cursor = null, CancellationToken ct = default)
    {
        // The page number comes from the cursor through Page. The page size is capped at 100 even
        // when the spec asks for a larger Limit.
        search.Validate(); int page = Page(cursor, 500); int size = Math.Min(100, search.Limit);
        var body = new Dictionary<string, object?> { ["page"] = page, ["per_page"] = size };
        if (search.Keywords.Length > 0) body["q_organization_keyword_tags"] = search.Keywords;
        if (search.Locations.Length > 0) body["organization_locations"] = search.Locations;
        // This throws before any request is sent, so more than one technology never reaches
        // Apollo.
        if (search.Technologies.Length > 1) throw new ArgumentException("Apollo company search supports any-of technology filtering. Use a single technology or qualify all-of matches after enrichment.");
        if (search.Technologies.Length > 0) body["currently_using_any_of_technology_uids"] = search.Technologies;
        // Overwrites the keyword entry set above with keywords plus industries, for example
        // ["saas"] and ["fintech"] become ["saas","fintech"].
        if (search.Industries.Length > 0) body["q_organization_keyword_tags"] = search.Keywords.Concat(search.Industries).ToArray();
        if (search.ExcludedIndustries.Length > 0) body["q_not_organization_keyword_tags"] = search.ExcludedIndustries;
        // Only the bounds that are present are sent, so a spec with only MinRevenue 5 yields
        // {"min":5}.
        if (search.MinRevenue != null || search.MaxRevenue != null)
        {
            var revenueRange = new Dictionary<string, decimal>();
            if (search.MinRevenue is decimal min) revenueRange["min"] = min;
            if (search.MaxRevenue is decimal max) revenueRange["max"] = max;
            body["revenue_range"] = revenueRange;
        }
        // Missing bounds default to 1 and 1000000, so MinEmployees 50 with no maximum becomes the
        // single range "50,1000000".
        if (search.MinEmployees != null || search.MaxEmployees != null) body["organization_num_employees_ranges"] = new[] { $"{search.MinEmployees ?? 1},{search.MaxEmployees ?? 1000000}" };
        if (search.ExcludedDomains.Length > 0) body["not_organization_websites_list"] = search.ExcludedDomains;
        JsonElement? document = await SendAsync(HttpMethod.Post, Root + "mixed_companies/search", credential, body, "X-Api-Key", ct);
        // A null reply gives an empty page with no next cursor and no total.
        if (document == null) return new(Array.Empty<ProspectCompany>(), null, null);
        JsonElement[] records = Items(document.Value, "organizations").ToArray();
        // Records that Company rejects are dropped, so fewer companies than records can come back
        // while paging still counts raw records.
        var companies = records.Select(x => Company(x, Root + "mixed_companies/search")).Where(x => x != null).Cast<ProspectCompany>().ToArray();
        long? total = Long(document.Value, "pagination", "total_entries");
        // Another page exists only if this page was full, the page is below 500, and the known
        // total exceeds the rows seen so far. With size 100 and total 350, page 3 continues (300 <
        // 350) and page 4 stops (400 < 350 is false).
        bool hasNext = records.Length == size && page < 500 && (total == null || (long)page * size < total.Value);
        return new(companies, hasNext ? (page + 1).ToString() : null, total);
    }

    public async Task<ProspectCompany?> EnrichCompanyAsync(string domain, string credential, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        // The domain is normalized before the lookup, so the match check below compares like with
        // like.
        JsonElement? document = await SendAsync(HttpMethod.Get, Query(Root + "organizations/enrich", ("domain", domain)), credential, null, "X-Api-Key", ct);
        var company = document == null ? null : Company(Get(document.Value, "organization"), Root + "organizations/enrich");
        // An organization whose domain differs from the requested one is treated as no result.
        return company != null && MatchesDomain(company.Domain, domain) ? company : null;
    }

    public async Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(string domain, IReadOnlyList<string> titles, string credential, string? cursor = null, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain); int page = Page(cursor, 500);
        // People search always asks for 100 per page, whatever titles are given.
        JsonElement? document = await SendAsync(HttpMethod.Post, Root + "mixed_people/api_search", credential,
            new { q_organization_domains_list = new[] { domain }, person_titles = titles, page, per_page = 100 }, "X-Api-Key", ct);
        if (document == null) return new(Array.Empty<ProspectPerson>(), null, null);
        JsonElement[] records = Items(document.Value, "people").ToArray();
        var people = records.Select(x => Person(x, domain, Root + "mixed_people/api_search")).Where(x => x != null).Cast<ProspectPerson>().ToArray();
        // Unlike company search, the total is read from the top level rather than from a
        // pagination object.
        long? total = Long(document.Value, "total_entries");
        bool hasNext = records.Length == 100 && page < 500 && (total == null || (long)page * 100 < total.Value);
        return new(people, hasNext ? (page + 1).ToString() : null, total);
    }

    public async Task<ProspectPerson?> EnrichPersonAsync(ProspectPerson person, string credential, CancellationToken ct = default)
    {
        // An Apollo record id counts only when the person came from this provider, because ids
        // from other providers mean nothing to Apollo.
        bool ownId = person.ProviderId == Metadata.Id && !string.IsNullOrWhiteSpace(person.ProviderRecordId);
        // Without an own id, either a LinkedIn URL or both a name and a company domain must be
        // supplied.
        if (!ownId && person.LinkedInUrl == null && (string.IsNullOrEmpty(person.Name) || person.CompanyDomain == null)) throw new ArgumentException("A person identifier or name and company domain is required.");
        // Personal email and phone reveal are always turned off in the request.
        var body = new Dictionary<string, object?> { ["reveal_personal_emails"] = false, ["reveal_phone_number"] = false };
        if (ownId) body["id"] = person.ProviderRecordId; else
        {
            if (person.LinkedInUrl != null) body["linkedin_url"] = person.LinkedInUrl;
            if (person.FirstName != null) body["first_name"] = person.FirstName;
            if (person.LastName != null) body["last_name"] = person.LastName;
            // The full name is sent only when first or last name is blank, so split names take
            // precedence.
            if (string.IsNullOrWhiteSpace(person.FirstName) || string.IsNullOrWhiteSpace(person.LastName)) if (!string.IsNullOrWhiteSpace(person.Name)) body["name"] = person.Name;
            if (person.CompanyDomain != null) body["domain"] = NormalizeDomain(person.CompanyDomain);
        }
        JsonElement? document = await SendAsync(HttpMethod.Post, Root + "people/match", credential, body, "X-Api-Key", ct);
        // A match confidence of none or low is discarded without mapping the person.
        if (document == null || Text(document.Value, "match_confidence") is "none" or "low") return null;
        var match = Person(Get(document.Value, "person"), null, Root + "people/match");
        // The match is rejected if it could not be mapped, if its id differs from a requested own
        // id, if MatchesPerson fails, or if the caller gave a company domain that the match lacks
        // or contradicts.
        if (match == null || ownId && match.ProviderRecordId != person.ProviderRecordId || !MatchesPerson(person, match) || person.CompanyDomain != null && (match.CompanyDomain == null || !MatchesDomain(match.CompanyDomain, person.CompanyDomain))) return null;
        return match;
    }

    public async Task<ProspectEmailResult> FindEmailAsync(ProspectPerson person, string credential, CancellationToken ct = default)
    {
        // This costs the same enrichment credits as EnrichPersonAsync. A rejected match yields a
        // null email with status "Unknown" and no assertions.
        var match = await EnrichPersonAsync(person, credential, ct);
        return new(match?.Email, match?.EmailStatus ?? "Unknown", Metadata.Id, null, match?.Assertions ?? []);
    }

    /// <summary>
    /// Technologies come from company enrichment, so a domain mismatch or a missing company returns
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(string domain, string credential, CancellationToken ct = default) => (await EnrichCompanyAsync(domain, credential, ct))?.Technologies ?? [];

    private ProspectCompany? Company(JsonElement value, string source)
    {
        // The domain falls back to website_url, and a domain that NormalizeDomain rejects drops
        // the whole record.
        string? domain = Text(value, "primary_domain") ?? Text(value, "website_url"); if (domain == null) return null; try { domain = NormalizeDomain(domain); } catch (ArgumentException) { return null; }
        string? name = Text(value, "name"); if (string.IsNullOrWhiteSpace(name)) return null;
        string? industry = Text(value, "industry"); int? employees = Int(value, "estimated_num_employees");
        // Empty parts are skipped, so a record with only a city and a country reads "Austin, US"
        // with no gap between.
        string location = string.Join(", ", new[] { Text(value, "city"), Text(value, "state"), Text(value, "country") }.Where(x => !string.IsNullOrEmpty(x)));
        // Revenue is taken only from a JSON number; a string value leaves it null.
        JsonElement revenueValue = Get(value, "annual_revenue"); decimal? revenue = revenueValue.ValueKind == JsonValueKind.Number && revenueValue.TryGetDecimal(out decimal parsed) ? parsed : null;
        var assertions = Assertions(source, Text(value, "id") + "@" + domain, ("Name", name), ("Domain", domain), ("Industry", industry), ("Employees", employees?.ToString()), ("Location", location), ("Description", Text(value, "short_description")), ("Revenue", revenue?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Website is rebuilt from the normalized domain. Technologies without a name are skipped,
        // deduplicated by name ignoring case, and capped at 500.
        return new ProspectCompany { ProviderId = Metadata.Id, ProviderRecordId = Text(value, "id"), Name = name, Domain = domain, Website = "https://" + domain, Industry = industry, Employees = employees, Location = location, Revenue = revenue, Technologies = Items(value, "current_technologies").Where(x => (Text(x, "name")?.Length ?? 0) > 0).Select(x => new ProspectTechnology(Text(x, "name"), Text(x, "category"), Metadata.Id, EvidenceReference(source, (Text(value, "id") ?? domain) + ":technology:" + (Text(x, "uid") ?? Text(x, "name"))), DateTimeOffset.UtcNow)).DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(500).ToArray(), Assertions = assertions.Concat(FundingAssertions(value, source, domain)).ToArray(), MetadataJson = RecordMetadata(value) };
    }

    /// <summary>
    /// This is an iterator, so the timestamp and parsing run only when Company enumerates it while
    /// building Assertions.
    /// </summary>
    private IEnumerable<ProspectAssertion> FundingAssertions(JsonElement value, string endpoint, string domain)
    {
        var now = DateTimeOffset.UtcNow; bool found = false;
        // At most 100 events are read. Events with an unparseable or future date, or with no type,
        // are skipped.
        foreach (JsonElement item in Items(value, "funding_events").Take(100))
        {
            if (!DateTimeOffset.TryParse(Text(item, "date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date) || date > now) continue;
            string? type = Text(item, "type"); if (string.IsNullOrEmpty(type)) continue;
                string? reference = Text(item, "news_url");
                // The news URL is kept only if it is an absolute http or https URL with no user
                // info; otherwise a synthetic evidence reference is built from the record id and
                // the event id or date.
                if (!Uri.TryCreate(reference, UriKind.Absolute, out var abs) || abs.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(abs.UserInfo)) reference = EvidenceReference(endpoint, (Text(value, "id") ?? domain) + ":funding:" + (Text(item, "id") ?? date.ToString("O")));
            // Amount keeps a string as-is or a number as raw text, so the provider's precision is
            // not reformatted.
            JsonElement amount = Get(item, "amount"); string payload = JsonSerializer.Serialize(new { type, amount = amount.ValueKind == JsonValueKind.String ? amount.GetString() : amount.ValueKind == JsonValueKind.Number ? amount.GetRawText() : null, currency = Text(item, "currency"), announced = date.ToString("O") });
                found = true; yield return new("Signal.Funding", payload, Metadata.Id, reference, now, null, "ProviderReported", date);
        }
        // The latest-round fields are used only when no event was produced, which avoids reporting
        // the same funding twice.
        if (!found && DateTimeOffset.TryParse(Text(value, "latest_funding_round_date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var latest) && latest <= now)
        {
            string? stage = Text(value, "latest_funding_stage"); if (stage?.Length > 0) yield return new("Signal.Funding", JsonSerializer.Serialize(new { stage, announced = latest.ToString("O") }), Metadata.Id, EvidenceReference(endpoint, (Text(value, "id") ?? domain) + ":funding:" + latest.ToString("O")), now, null, "ProviderReported", latest);
        }
    }

    private ProspectPerson? Person(JsonElement value, string? searchedDomain = null, string? source = null)
    {
        // When name is absent, first and last are joined, which gives an empty string if both are
        // missing.
        string? id = Text(value, "id"); string? first = Text(value, "first_name"), last = Text(value, "last_name"); string? name = Text(value, "name") ?? string.Join(" ", new[] { first, last }.Where(x => !string.IsNullOrEmpty(x)));
        // A person needs either an id or a non-empty name.
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(name)) return null;
        // The organization domain wins over the searched domain, and an invalid domain rejects the
        // person.
        string? company = Text(value, "organization", "primary_domain") ?? searchedDomain; if (company != null) try { company = NormalizeDomain(company); } catch (ArgumentException) { return null; }
        string? email = SafeEmail(Text(value, "email")); string? title = Text(value, "title");
        // The assertion key falls back to name@company when no id exists.
        return new ProspectPerson { ProviderId = Metadata.Id, ProviderRecordId = id, Name = name, FirstName = first, LastName = last, CompanyDomain = company, Title = title, Email = email, EmailStatus = Text(value, "email_status"), LinkedInUrl = Text(value, "linkedin_url"), Assertions = Assertions(source ?? Root + "people/match", id ?? name + "@" + company, ("Name", name), ("Title", title), ("Email", email), ("CompanyDomain", company)), MetadataJson = RecordMetadata(value) };
    }
}
