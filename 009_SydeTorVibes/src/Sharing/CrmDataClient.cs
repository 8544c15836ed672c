using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SydeTor.Vibes.Sharing;

/// <summary>A record kind the CRM holds (contacts, companies, deals, …) and its fields.</summary>
public sealed record CrmEntity(string Key, string Name, string PluralName, IReadOnlyList<CrmEntityField> Fields);

public sealed record CrmEntityField(string Key, string Label, string Type);

/// <summary>Whether the CRM accepted the key, for whom, and with which scopes.</summary>
public sealed record CrmPingResult(bool Ok, string? User, IReadOnlyList<string> Scopes, string? Error);

/// <summary>
/// Reads the team CRM's public API (base such as https://host/api/public/v1) with a bearer API key:
/// <c>GET {base}/me</c> names the key's user and scopes, <c>GET {base}/entities</c> lists the record kinds.
/// </summary>
public sealed class CrmDataClient(HttpClient http)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<CrmPingResult> PingAsync(string baseUrl, string apiKey, CancellationToken ct = default)
    {
        try
        {
            using var response = await http.SendAsync(Request(baseUrl, apiKey, "me"), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new CrmPingResult(false, null, [], $"The CRM refused the key ({(int)response.StatusCode}).");
            var me = await response.Content.ReadFromJsonAsync<Me>(JsonOptions, ct).ConfigureAwait(false);
            return new CrmPingResult(true, me?.User, me?.Scopes ?? [], null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return new CrmPingResult(false, null, [], "Couldn't reach your CRM: " + ex.Message);
        }
    }

    public async Task<IReadOnlyList<CrmEntity>> GetEntitiesAsync(string baseUrl, string apiKey, CancellationToken ct = default)
    {
        using var response = await http.SendAsync(Request(baseUrl, apiKey, "entities"), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CrmEntity>>(JsonOptions, ct).ConfigureAwait(false) ?? [];
    }

    internal static HttpRequestMessage Request(string baseUrl, string apiKey, string path, HttpMethod? method = null)
    {
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, baseUrl.TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return request;
    }

    private sealed record Me(string? User, List<string>? Scopes);
}
