/*
 * Lists the model IDs a configured source offers by calling its listing endpoint once. The source
 * is validated, and a key is fetched and sent as a Bearer header only when required. The key
 * lookup, request and read all share one 15-second deadline linked to the caller's token. Results
 * are blank-filtered, de-duplicated and sorted ordinally.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

public sealed class ConfiguredModelCatalog(IHttpClientFactory http, ILlmApiKeyProvider keys)
{
    public async Task<IReadOnlyList<string>> DiscoverAsync(ConfiguredModelSource source, CancellationToken ct = default)
    {
        source.Validate();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));

        using var client = http.CreateClient();
        // Caps the buffered response at 4 MiB, so a larger model list makes the request fail.
        client.MaxResponseContentBufferSize = 4 * 1024 * 1024;
        if (source.RequiresApiKey)
        {
            var key = await keys.GetApiKeyAsync(source.Provider).WaitAsync(timeout.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException("Save an API key for this source first.");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }

        // Ollama lists at /api/tags with entries under models[].name; OpenRouter uses
        // /models/user; every other kind uses /models with data[].id.
        var path = source.Kind switch { "Ollama" => "/api/tags", "OpenRouter" => "/models/user", _ => "/models" };
        using var response = await client.GetAsync(source.Endpoint.TrimEnd('/') + path, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Model discovery returned HTTP {(int)response.StatusCode}. Check the endpoint and key, or enter a model ID.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        var root = document.RootElement;
        var data = source.Kind == "Ollama" ? root.GetProperty("models") : root.GetProperty("data");
        // A missing property or a non-array value throws rather than returning an empty list.
        return data.EnumerateArray().Select(m => m.GetProperty(source.Kind == "Ollama" ? "name" : "id").GetString()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m!).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    }
}
