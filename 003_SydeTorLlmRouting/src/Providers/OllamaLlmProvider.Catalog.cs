/*
 * Reads what an Ollama runtime reports about its models: the catalog of installed model names,
 * per-model capability evidence, a connectivity probe across nodes, and a cached judgment of
 * whether a node's runtime serves the whole context window. Capability evidence is read from the
 * model's metadata between two artifact-digest reads on the same node, so a model replaced during
 * the read raises an error instead of producing mixed evidence. The model-list fetch from a node's
 * tags endpoint turns HTTP errors, timeouts and bad payloads into an (ok, models, error) result,
 * and the connectivity probe uses that result to mark nodes healthy or failed. Capability reads
 * also refresh the shared vision cache.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using SydeTor.Abstractions.LlmRouting;

using SydeTor.Abstractions.Serialization;


namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, ILlmModelCatalogProvider, IOllamaModelWarmup, ILlmProviderRuntimeReadiness, ILlmProviderExecutionContract, IToolUseProviderSource, ILocalRuntimeServerChangeObserver
{
    public async Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken cancellationToken = default)
    {
        var (models, nodeEndpoint, reason) = await ReadModelListAsync(cancellationToken).ConfigureAwait(false);
        // A null model list becomes an empty catalog, and the reason travels with it as
        // UnavailableReason so callers can tell an empty runtime from an unreachable one.
        return new LlmModelCatalog(models ?? [], nodeEndpoint) { UnavailableReason = reason };
    }

    public async Task<LlmModelCapabilityEvidence?> GetModelCapabilityEvidenceAsync(string model, CancellationToken ct = default)
    {
        var node = SelectToolUseNode();
        // Without a known digest there is no artifact identity to pin the evidence to, so no
        // evidence is returned.
        var before = await GetInstalledArtifactDigestAsync(node, model, ct).ConfigureAwait(false);
        if (!before.Available || before.Digest is null)
            return null;

        var show = await TryGetModelMetadataAsync(node, model, ct, RequestMetadataTimeout).ConfigureAwait(false);
        var after = await GetInstalledArtifactDigestAsync(node, model, ct).ConfigureAwait(false);
        // The comparison is ordinal, and a digest that disappears on the second read also counts
        // as a change.
        if (!after.Available || !string.Equals(before.Digest, after.Digest, StringComparison.Ordinal))
            throw new InvalidOperationException("Model artifact changed while reading capability metadata.");
        if (show?.Capabilities is not { } rawCapabilities)
            return null;
        // Lists with more than 32 entries, or with any blank entry or entry longer than 64
        // characters, are rejected whole rather than trimmed.
        if (rawCapabilities.Count > 32 || rawCapabilities.Any(static c => string.IsNullOrWhiteSpace(c) || c.Length > 64))
            return null;

        // Duplicates are removed and entries are sorted ordinally, so the same set always yields
        // the same array: ["vision","tools","tools"] becomes ["tools","vision"].
        var capabilities = rawCapabilities.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // The vision cache is written only after the list passes validation, keyed by the
        // normalized model name.
        _visionCapabilityCache[NormalizeOllamaModelName(model)] = capabilities.Contains("vision", StringComparer.Ordinal);
        int? contextWindow = null;
        if (show.ModelInfo is { ValueKind: JsonValueKind.Object } info)
        {
            foreach (var property in info.EnumerateObject())
            {
                // Several keys can match; the smallest positive Int32 value wins, so 8192 and 4096
                // give 4096. Non-numeric, non-positive or out-of-range values are skipped, and if
                // none qualify the window stays null.
                if (!property.Name.EndsWith(".context_length", StringComparison.Ordinal))
                    continue;
                if (property.Value.ValueKind == JsonValueKind.Number
                    && property.Value.TryGetInt32(out var length)
                    && length > 0)
                    contextWindow = contextWindow is { } maximum ? Math.Min(maximum, length) : length;
            }
        }
        // The evidence records the digest from the first read, which the second read confirmed,
        // and repeats it in Source.
        return new LlmModelCapabilityEvidence(
            ProviderName,
            model,
            "ollama-native-v1",
            node.Endpoint,
            before.Digest,
            DateTimeOffset.UtcNow,
            capabilities,
            SupportsToolUse: capabilities.Contains("tools", StringComparer.Ordinal),
            SupportsVision: capabilities.Contains("vision", StringComparer.Ordinal),
            SupportsStructuredOutput: null,
            MaxContextTokens: contextWindow,
            Source: $"provider-reported:ollama/api/show;artifact={before.Digest}");
    }

    private async Task<(bool Ok, List<string> Models, string? Error)> GetModelsFromNodeAsync(OllamaNodeState node, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var http = CreateHttpClient(endpoint: node.Endpoint);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-node timeout is linked to the caller's token, so either one cancels the
            // request.
            timeoutCts.CancelAfter(timeout);
            using var response = await http.GetAsync($"{node.Endpoint}/api/tags", timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, new List<string>(), $"HTTP {(int)response.StatusCode} {response.StatusCode}");

            var tags = JsonSerializer.Deserialize<OllamaTagsResponse>(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                SwarmJsonOptions.ExternalApi);

            if (tags?.Models == null)
                return (false, new List<string>(), "Missing model list");

            // Blank names are dropped, so a node listing no usable models still reports success
            // with an empty list.
            var models = tags.Models
                .Select(m => m.Name)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .ToList();

            return (true, models, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            return (false, new List<string>(), "timeout");
        }
        catch (HttpRequestException ex)
        {
            return (false, new List<string>(), ex.Message);
        }
        catch (Exception ex)
        {
            return (false, new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Connectivity probe over the routing-ordered nodes: the first node that answers its model
    /// list within the given timeout is marked healthy; each node that does not is marked failed.
    /// </summary>
    public async Task<bool> CheckConnectivityAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        foreach (var node in GetOrderedNodesForRouting(true))
        {
            // Nodes are tried in routing order with the given timeout each, stopping at the first
            // that answers.
            var (ok, _, error) = await GetModelsFromNodeAsync(node, timeout, ct).ConfigureAwait(false);
            if (ok)
            {
                node.MarkSuccess();
                return true;
            }
            node.MarkFailure(error ?? "connectivity probe failed");
        }
        return false;
    }

    /// <summary>
    /// Whether the node's runtime actually serves the whole context window, judged from the
    /// runtime version. The answer is cached per endpoint; a failed version probe is cached
    /// with its own lifetime.
    /// </summary>
    private async Task<bool> IsNativeRuntimeAsync(OllamaNodeState node, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // A cached reading is used only until it expires; after that the version is probed again.
        if (_nodeServesWhole.TryGetValue(node.Endpoint, out var cached) && cached.ExpiresAtUtc > now)
            return cached.ServesWhole;

        var version = await TryGetRuntimeVersionAsync(node, ct).ConfigureAwait(false);
        var servesWhole = OllamaContextWindowSizing.RuntimeServesWhole(version);
        // A failed version probe (null) is stored with UnknownRuntimeVersionLifetime instead of
        // RuntimeVersionLifetime.
        var reading = (servesWhole, now + (version is null ? UnknownRuntimeVersionLifetime : RuntimeVersionLifetime));
        // Any concurrent reading for the endpoint is overwritten, and the value returned is the
        // one just computed.
        return _nodeServesWhole.AddOrUpdate(node.Endpoint, reading, (_, _) => reading).ServesWhole;
    }

}
