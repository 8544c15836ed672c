/*
 * Looks up the technologies detected on one domain through the lookup API and turns each named
 * technology into an attributed ProspectTechnology. The request asks for a non-recursive,
 * non-live, denoised lookup, and the results are filtered to the requested domain and deduplicated
 * by name.
 */
using System.Text.Json;
namespace SydeTor.Agent.Prospecting;
public sealed class WappalyzerProspectingProvider(HttpClient client)
    : ProspectProviderHttp(client), ITechnologyIntelligenceProvider
{
    public override ProspectProviderMetadata Metadata { get; } = new(
        "wappalyzer", "Wappalyzer", ProspectCapability.Technologies,
        "https://www.wappalyzer.com/docs/api/v2/lookup/",
        "Business plan required. Synchronous non-recursive lookup only; empty results are not successful enrichment.",
        "Wappalyzer credit", 1m, 600, 10,
        ["Domain"], "Customer must review the provider agreement before export or redistribution.");
    public async Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(string domain, string credential, CancellationToken ct = default)
    {
        domain = NormalizeDomain(domain);
        var response = await SendAsync(HttpMethod.Get, Query("https://api.wappalyzer.com/v2/lookup/", ("urls", "https://" + domain), ("recursive", "false"), ("live", "false"), ("denoise", "true")), credential, null,
            "X-Api-Key", ct);
        if (response is null) return [];
        // A body that is not a JSON array is treated as an invalid response rather than as an
        // empty result.
        if (response.Value.ValueKind != JsonValueKind.Array)
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse);
        var technologies = new List<ProspectTechnology>();
        foreach (var site in Items(response.Value))
        {
            // Sites whose URL does not match the requested domain are ignored, and technologies
            // without a name are skipped.
            if (Text(site, "url") is not { } url || !MatchesDomain(url, domain)) continue;
            foreach (var item in Items(site, "technologies"))
            {
                if (Text(item, "name") is not { Length: > 0 } name) continue;
                // Only the first category name is kept, or null when none is listed.
                technologies.Add(new ProspectTechnology(name,
                    Items(item, "categories").Select(category => Text(category, "name")).FirstOrDefault(),
                    Metadata.Id, EvidenceReference("https://api.wappalyzer.com/v2/lookup/", domain + ":" + name),
                    DateTimeOffset.UtcNow));
            }
        }
        // DistinctBy keeps the first entry for each name, ignoring case.
        return technologies.DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
