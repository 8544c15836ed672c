/*
 * Query BuiltWith for two things: a list of companies running given technologies, and the live
 * technologies seen on one domain. Both paths check the credential, send a GET through the
 * inherited SendAsync with an "API " credential for "Authorization", and throw InvalidRequest when
 * the reply has any Errors entry. They then walk the JSON with Items/Text helpers into prospect
 * records. Discovery pages through results with an opaque offset cursor. Domain lookups merge
 * technologies from every path and drop repeated names.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Prospecting;

/// <summary>Native BuiltWith Domain, List, and Technologies lookup adapter.</summary>
public sealed class BuiltWithProspectingProvider(HttpClient client) : ProspectProviderHttp(client),
    ITechnologyIntelligenceProvider, ICompanyDiscoveryProvider
{
    /// <summary>
    /// The listed search fields are the ones sent to BuiltWith; MaxEmployees and ExcludedDomains
    /// are applied locally on each returned row instead.
    /// </summary>
    public override ProspectProviderMetadata Metadata { get; } = new(
        "builtwith", "BuiltWith", ProspectCapability.CompanyDiscovery,
        "https://api.builtwith.com/domain-api",
        "API credits required. Technology data must not be resold as-is or exposed as duplicate BuiltWith functionality. Lists API subscription is separate; discovery requires technology names and ISO country codes.",
        "BuiltWith API credit (Domain/List operation dependent)", null, null, 1000,
        ["Domain", "Technologies", "Locations", "MinEmployees"],
        "Use only under BuiltWith standard terms. No raw-data resale or duplicate service; exports require licensed permission.");

    public async Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(
        ProspectSearchSpec search,
        string credential,
        string? cursor = null,
        CancellationToken ct = default)
    {
        search.Validate();
        if (string.IsNullOrWhiteSpace(credential))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Authentication);
        // The first technology becomes TECH and up to sixteen more go into OTHERTECHS, so
        // ["Shopify", "Google Analytics"] sends TECH=Shopify and OTHERTECHS=Google-Analytics after
        // spaces become hyphens.
        if (search.Technologies.Length is < 1 or > 17)
            throw new ArgumentException("BuiltWith discovery requires one primary technology and at most sixteen additional technologies.");
        // Each location must be exactly two ASCII letters, so "US" passes and "USA" or "U1"
        // throws; an empty list sends no COUNTRY filter.
        if (search.Locations.Any(x => x.Length != 2 || !x.All(char.IsAsciiLetter)))
            throw new ArgumentException("BuiltWith locations must be two-letter country codes.");
        // The cursor is the NextOffset of an earlier page, echoed back as OFFSET; length and
        // control-character limits keep arbitrary input out of the query.
        if (cursor is not null && (cursor.Length > 4096 || cursor.Any(char.IsControl)))
            throw new ArgumentException("Invalid provider cursor.");

        // A MinEmployees of 50 is sent as "50|GTE", so the employee floor is filtered by
        // BuiltWith.
        var root = await SendAsync(HttpMethod.Get, Query("https://api.builtwith.com/lists13/api.json",
                ("TECH", search.Technologies[0].Replace(' ', '-')),
                ("OTHERTECHS", search.Technologies.Length > 1 ? string.Join(',', search.Technologies.Skip(1).Select(x => x.Replace(' ', '-'))) : null),
                ("META", "yes"), ("COUNTRY", search.Locations.Length == 0 ? null : string.Join(',', search.Locations)),
                ("EMPLOYEES", search.MinEmployees is null ? null : $"{search.MinEmployees}|GTE"), ("OFFSET", cursor)),
                $"API {credential}", null, "Authorization", ct);
        if (root is null) return new([], null);
        if (Items(root.Value, "Errors").Any())
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidRequest);

        var companies = new List<ProspectCompany>();
        foreach (var result in Items(root.Value, "Results"))
        {
            var rawDomain = Text(result, "D");
            if (rawDomain is null) continue;
            string domain;
            // A row whose domain cannot be normalized is skipped, not allowed to fail the whole
            // page.
            try { domain = NormalizeDomain(rawDomain); }
            catch (ArgumentException) { continue; }
            if (search.ExcludedDomains.Any(x => MatchesDomain(x, domain))) continue;
            var employees = Int(result, "E");
            // With a maximum set, rows with no employee count are dropped too; for a maximum of
            // 200, E=250 and a missing E are both excluded.
            if (search.MaxEmployees is { } maxEmployees && (employees is null || employees > maxEmployees)) continue;
            var name = Text(result, "META", "CompanyName") ?? domain;
            var industry = Text(result, "META", "Vertical");
            // Only non-empty parts are joined, so City "Austin", no State and Country "US" give
            // "Austin, US"; with none the location is an empty string.
            var location = string.Join(", ", new[]
                { Text(result, "META", "City"), Text(result, "META", "State"), Text(result, "META", "Country") }
                    .Where(x => !string.IsNullOrEmpty(x)));
            var now = DateTimeOffset.UtcNow;
            companies.Add(new()
            {
                ProviderId = Metadata.Id,
                Domain = domain,
                Name = name,
                Website = "https://" + domain,
                Industry = industry,
                Employees = employees,
                Location = location,
                Assertions = Assertions("https://api.builtwith.com/lists13/api.json", domain,
                    ("Name", name), ("Domain", domain), ("Industry", industry),
                    ("Employees", employees?.ToString()), ("Location", location)),
                Technologies = search.Technologies.Select(x => new ProspectTechnology(
                    x, null, Metadata.Id, EvidenceReference("https://api.builtwith.com/lists13/api.json", domain + ":" + x), now)).ToArray()
            });
        }
        var nextOffset = Text(root.Value, "NextOffset");
        // The literal "END" and a missing NextOffset both yield a null cursor, which ends paging.
        return new(companies.ToArray(), nextOffset == "END" ? null : nextOffset);
    }

    public async Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(
        string domain, string credential, CancellationToken ct = default)
    {
        // The domain is normalized before the credential check, so a bad domain fails first, and
        // the normalized form is used for both the query and the matching.
        domain = NormalizeDomain(domain);
        if (string.IsNullOrWhiteSpace(credential))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Authentication);
        var root = await SendAsync(HttpMethod.Get, Query("https://api.builtwith.com/v26/api.json",
                ("LOOKUP", domain), ("LIVEONLY", "yes"), ("NOPII", "yes")),
            "API " + credential, null, "Authorization", ct);
        if (root is null) return [];
        if (Items(root.Value, "Errors").Any())
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidRequest);

        var values = new List<ProspectTechnology>();
        foreach (var result in Items(root.Value, "Results"))
        {
            var lookup = Text(result, "Lookup");
            // Results whose Lookup does not match the requested domain are ignored.
            if (lookup is null || !MatchesDomain(lookup, domain)) continue;
            foreach (var path in Items(result, "Result", "Paths"))
                foreach (var technology in Items(path, "Technologies"))
                {
                    var name = Text(technology, "Name");
                    if (name is null || name.Length == 0) continue;
                    // Only the first category is kept, and a non-string category becomes null.
                    var categories = Items(technology, "Categories")
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null);
                    // LastDetected becomes the observed time, while DateTimeOffset.UtcNow records
                    // when this lookup retrieved it.
                    var observed = ParseObserved(Get(technology, "LastDetected"));
                    values.Add(new(name, categories.FirstOrDefault(), Metadata.Id,
                        EvidenceReference("https://api.builtwith.com/v26/api.json", domain + ":" + name),
                        DateTimeOffset.UtcNow, observed));
                }
        }
        // The same technology found on several paths is kept once, ignoring case, and the first
        // occurrence wins.
        return [.. values.DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// A string is parsed with the invariant culture and taken as UTC when it has no offset. A
    /// number is read as Unix milliseconds and accepted only above zero and below 253402300800000.
    /// That is one past the largest value FromUnixTimeMilliseconds accepts, so larger values return
    /// null instead of throwing. Any other kind also returns null.
    /// </summary>
    private static DateTimeOffset? ParseObserved(JsonElement value) =>
        value.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed) ? parsed :
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var milliseconds) &&
            milliseconds is > 0 and < 253402300800000 ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) : null;
}
