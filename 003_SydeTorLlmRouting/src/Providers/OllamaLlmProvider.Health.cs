/*
 * Probes every configured Ollama node for health, lists available models and fetches per-model
 * metadata over the node's HTTP API. CheckHealthAsync records each probe's outcome on the shared
 * node state, so later routing sees the latest success or failure. Metadata lookups turn
 * transport, timeout and parse failures into null rather than throwing.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Serialization;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider
    : ILlmModelCapabilityEvidenceProvider,
        ILlmProvider,
        ILlmModelCatalogProvider,
        IOllamaModelWarmup,
        ILlmProviderRuntimeReadiness,
        ILlmProviderExecutionContract,
        IToolUseProviderSource,
        ILocalRuntimeServerChangeObserver
{
    // The context-overflow resolver and the streamed tool-chat opener that stood here are older
    // forms of ResolveContextOverflowAsync and ExecuteNativeToolChatAsync in OllamaLlmProvider.NativeToolChat.cs,
    // which also run the runtime preflight and size the request window; only that copy is built.

    public async Task<(bool Healthy, string Detail)> CheckHealthAsync(CancellationToken ct)
    {
        // Nodes are probed one after another, so the total check time grows with the node count.
        var healthy = new List<string>();
        var down = new List<string>();
        foreach (OllamaNodeState node in _nodes)
        {
            (bool Ok, List<string> Names, string? LastError) probe = await GetModelsFromNodeAsync(
                    node,
                    RequestMetadataTimeout,
                    default(CancellationToken)
                )
                .ConfigureAwait(false);
            if (probe.Ok)
            {
                // A successful model-list fetch counts as proof of connectivity, so the node's
                // failure state is cleared.
                node.MarkSuccess();
                healthy.Add(node.Name);
            }
            else
            {
                // The stored failure text falls back to a generic message when the probe gave no
                // error.
                node.MarkFailure(probe.LastError ?? "connectivity probe failed");
                down.Add($"{node.Name} ({probe.LastError ?? "unknown error"})");
            }
        }

        // One reachable node is enough to report healthy. For example, with nodes a, b and c where
        // only c fails with "timeout", the detail reads "Ollama healthy nodes 2/3: a, b; down: c
        // (timeout)".
        if (healthy.Count > 0)
        {
            string downText = down.Count > 0 ? "; down: " + string.Join(", ", down) : string.Empty;
            return (
                true,
                $"Ollama healthy nodes {healthy.Count}/{_nodes.Count}: {string.Join(", ", healthy)}{downText}"
            );
        }
        // Reached only when every node failed, or when no nodes are configured, in which case the
        // list is empty.
        return (
            false,
            $"No healthy Ollama nodes. Checked {_nodes.Count}: {string.Join(", ", down)}"
        );
    }

    public async Task<List<string>> ListModelsAsync(CancellationToken ct)
    {
        (List<string> Models, string? HealthyNode, string? LastError) modelList =
            await ReadModelListAsync(ct).ConfigureAwait(false);
        // Which node answered and any last error are dropped, so callers cannot tell an empty
        // catalog from an unreachable one.
        return modelList.Models;
    }

    private async Task<OllamaShowResponse?> TryGetModelMetadataAsync(
        OllamaNodeState node,
        string model,
        CancellationToken ct,
        TimeSpan? timeout = null,
        bool verifiedLocal = false
    )
    {
        // The request timeout defaults to two seconds when the caller gives none.
        try
        {
            using HttpClient client = CreateHttpClient(
                timeout ?? TimeSpan.FromSeconds(2),
                verifiedLocal,
                node.Endpoint
            );
            string body = JsonSerializer.Serialize(
                new OllamaShowRequest { Model = model },
                (JsonSerializerOptions?)null
            );
            using HttpResponseMessage response = await client
                .PostAsync(
                    $"{node.Endpoint}/api/show",
                    new StringContent(body, Encoding.UTF8, "application/json"),
                    ct
                )
                .ConfigureAwait(false);
            // A non-success status, such as an unknown model, yields null instead of an exception.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return JsonSerializer.Deserialize<OllamaShowResponse>(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                SwarmJsonOptions.ExternalApi
            );
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This catch handles a cancellation caused by the client timeout; cancellation
            // requested through ct still propagates to the caller.
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
