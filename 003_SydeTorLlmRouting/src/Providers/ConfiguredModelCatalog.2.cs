/*
 * Lists the model IDs reported by an OpenAI-compatible, Ollama or OpenRouter source, using one
 * request bounded by a 15-second timeout and a 4 MiB response cap. The source's Kind selects both
 * the discovery path and the JSON shape, and the result is deduplicated and sorted ordinally.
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
        // The linked source honours the caller's token and also ends the key lookup, the request
        // and the body read after 15 seconds.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var client = http.CreateClient();
        client.MaxResponseContentBufferSize = 4 * 1024 * 1024;
        if (source.RequiresApiKey)
        {
            var key = await keys.GetApiKeyAsync(source.Provider).WaitAsync(timeout.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException("Save an API key for this source first.");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }

        // Any Kind other than the two named ones uses "/models".
        var path = source.Kind == "Ollama" ? "/api/tags" : source.Kind == "OpenRouter" ? "/models/user" : "/models";
        using var response = await client.GetAsync(source.Endpoint.TrimEnd('/') + path, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Model discovery returned HTTP {(int)response.StatusCode}. Check the endpoint and key, or enter a model ID.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        var root = document.RootElement;
        var models = source.Kind == "Ollama" ? root.GetProperty("models") : root.GetProperty("data");
        // Blank or null names are dropped before deduplication, e.g. ids "b", "a", "b", "" become
        // ["a", "b"]; a missing property makes GetProperty throw.
        return models.EnumerateArray()
            .Select(m => m.GetProperty(source.Kind == "Ollama" ? "name" : "id").GetString())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m!)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }
}
