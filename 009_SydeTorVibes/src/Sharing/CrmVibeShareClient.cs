using System.Net.Http.Json;
using System.Text.Json;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Sharing;

/// <summary>Whether the CRM took the shared vibe, and under which name.</summary>
public sealed record CrmVibeShareResult(bool Ok, string? Name, string? Error);

/// <summary>
/// Shares an app's package with the team CRM (<c>POST {base}/vibes</c> with a bearer share token), where the
/// team opens it under Vibe Apps.
/// </summary>
public sealed class CrmVibeShareClient(HttpClient http)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<CrmVibeShareResult> PushAsync(string baseUrl, string token, VibePackage package, bool includeRecords, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
            return new CrmVibeShareResult(false, null, "Enter the CRM address and a share token first.");
        try
        {
            using var request = CrmDataClient.Request(baseUrl.Trim(), token.Trim(), "vibes", HttpMethod.Post);
            request.Content = JsonContent.Create(new { includeRecords, package }, options: JsonOptions);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new CrmVibeShareResult(false, null, $"The CRM refused the vibe ({(int)response.StatusCode}).");
            var shared = await response.Content.ReadFromJsonAsync<Shared>(JsonOptions, ct).ConfigureAwait(false);
            return new CrmVibeShareResult(true, shared?.Name, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return new CrmVibeShareResult(false, null, "Couldn't reach your CRM: " + ex.Message);
        }
    }

    private sealed record Shared(string? Name);
}
