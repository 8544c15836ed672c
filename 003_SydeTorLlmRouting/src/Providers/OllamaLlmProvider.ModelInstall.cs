/*
 * Installs Ollama models on demand and checks that an embedding model's installed artifact still
 * matches an expected digest. EnsureModelAsync checks the listed models, picks a node from the
 * routing order, posts a pull request and turns the streamed progress into log lines, then clears
 * _cachedModels. EnsureEmbeddingModelAvailabilityAsync runs under _embeddingModelInstallLock: it
 * classifies the model against a fresh listing, calls EnsureModelAsync only when the result is
 * Missing, and classifies again after the pull. VerifyEmbeddingArtifactUnchangedAsync compares a
 * freshly read, normalized digest with the expected one and returns null or an error message.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Serialization;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// LLM provider implementation for Ollama with automatic failover across multiple nodes.
/// </summary>
public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, ILlmModelCatalogProvider,
    IOllamaModelWarmup, ILlmProviderRuntimeReadiness, ILlmProviderExecutionContract, IToolUseProviderSource,
    ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Returns true when the model is already listed or the pull stream reaches its end after a
    /// success status. Returns false for a blank name, no reachable node, no routed node, a
    /// non-success status or any error other than caller cancellation. The streamed status lines
    /// only feed logging and do not decide the result.
    /// </summary>
    public async Task<bool> EnsureModelAsync(string model, string? preferredNodeName, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        // A case-insensitive name match skips the pull entirely, so "Llama3" counts as present
        // when "llama3" is listed.
        var models = await GetAvailableModelsAsync(ct).ConfigureAwait(false);
        if (models.Any(x => string.Equals(x, model, StringComparison.OrdinalIgnoreCase)))
        {
            _logger.LogInformation("Ollama model {Model} already available", model);
            return true;
        }

        var hasReachableNode = await HasReachableNodeAsync(ct).ConfigureAwait(false);
        if (!hasReachableNode)
        {
            _logger.LogDebug("Skipping automatic pull for {Model} because no Ollama node is reachable", model);
            return false;
        }

        _logger.LogInformation("Pulling Ollama model {Model}... (this may take a few minutes)", model);

        var orderedNodes = GetOrderedNodesForRouting(forceRefresh: true);
        OllamaNodeState? targetNode;
        if (string.IsNullOrWhiteSpace(preferredNodeName))
        {
            targetNode = orderedNodes.FirstOrDefault();
        }
        else
        {
            // An unknown preferred name does not fail the pull; it falls back to the first node in
            // routing order.
            targetNode = orderedNodes
                             .FirstOrDefault(n => string.Equals(
                                 n.Name,
                                 preferredNodeName,
                                 StringComparison.OrdinalIgnoreCase))
                         ?? orderedNodes.FirstOrDefault();
        }

        if (targetNode == null)
        {
            _logger.LogError("No Ollama nodes configured for model pull");
            return false;
        }

        try
        {
            using var pullClient = CreateHttpClient(endpoint: targetNode.Endpoint);
            // The timeout covers the whole streamed download, not just the headers, so it is
            // raised to 30 minutes for large models.
            pullClient.Timeout = TimeSpan.FromMinutes(30);

            var pullContent = new StringContent(
                JsonSerializer.Serialize(new { name = model }),
                Encoding.UTF8,
                "application/json");

            // ResponseHeadersRead completes once the headers arrive, so the progress body is read
            // line by line instead of being buffered whole.
            using var response = await pullClient.SendAsync(
                    new HttpRequestMessage(HttpMethod.Post, $"{targetNode.Endpoint}/api/pull")
                    {
                        Content = pullContent
                    },
                    HttpCompletionOption.ResponseHeadersRead,
                    ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to pull model {Model} from {Node}: {StatusCode}",
                    model, targetNode.Name, response.StatusCode);
                return false;
            }

            // Read response stream for progress
            await using var responseStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(responseStream);

            string? lastStatus = null;
            int lastPercent = -1;

            // Each non-empty line is one JSON progress object; reading stops when the server
            // closes the stream.
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                try
                {
                    var progress = JsonSerializer.Deserialize<OllamaPullProgress>(
                        line,
                        SwarmJsonOptions.ExternalApi);

                    if (progress is null)
                    {
                        continue;
                    }

                    // Percent is -1 unless both counts are positive, e.g. Completed 250 of Total
                    // 1000 gives 25, and 260 gives 26.
                    var currentPercent = progress.Completed > 0 && progress.Total > 0
                        ? (int)(100.0 * progress.Completed / progress.Total)
                        : -1;

                    // Log on status change or every 25% progress
                    if (progress.Status != lastStatus ||
                        (currentPercent >= 0 && currentPercent != lastPercent && currentPercent % 25 == 0))
                    {
                        // With the example above, 25 is logged once because lastPercent blocks
                        // repeats, and 26 is skipped unless the status text changed.
                        if (currentPercent >= 0)
                        {
                            _logger.LogInformation("Pulling {Model} on {Node}: {Status} ({Percent}%)",
                                model, targetNode.Name, progress.Status, currentPercent);
                        }
                        else
                        {
                            _logger.LogInformation("Pulling {Model} on {Node}: {Status}",
                                model, targetNode.Name, progress.Status);
                        }

                        lastStatus = progress.Status;
                        lastPercent = currentPercent;
                    }
                }
                catch (JsonException)
                {
                    // Ignore malformed lines
                }
            }

            _logger.LogInformation("Successfully pulled model {Model} on {Node}", model, targetNode.Name);
            // Clearing the cache makes the next model listing include the newly pulled model.
            _cachedModels = null; // Invalidate cache

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; an HttpClient timeout also raises
            // OperationCanceledException but falls to the general catch and returns false.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pulling model {Model} on {Node}", model, targetNode.Name);
            return false;
        }
    }

    /// <summary>
    /// Returns a non-Missing classification unchanged. For Missing it pulls, then returns the
    /// reclassified result, which can still differ from Available if the new model is not visible
    /// yet.
    /// </summary>
    private async Task<EmbeddingModelAvailability> EnsureEmbeddingModelAvailabilityAsync(
        string effectiveModel,
        CancellationToken ct)
    {
        // Serializing installs means a second caller waits, then finds the model already available
        // instead of starting a duplicate pull.
        await _embeddingModelInstallLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cache is cleared first so the classification reflects the runtime's current
            // state, not an earlier listing.
            ClearModelCache();
            var current = await TryGetAvailableModelsAsync(ct).ConfigureAwait(false);
            var availability = ClassifyEmbeddingModel(current, effectiveModel);
            if (availability != EmbeddingModelAvailability.Missing)
            {
                if (availability == EmbeddingModelAvailability.RuntimeUnreachable)
                {
                    _logger.LogDebug(
                        "Skipping automatic embedding pull for {Model} because no Ollama node is reachable",
                        effectiveModel);
                }
                return availability;
            }

            // The activity stays tracked until the method returns; when _localRuntimeManager is
            // null nothing is tracked.
            using var pullActivity = _localRuntimeManager?.TrackActivity(new LocalLlmRuntimeActivity(
                ProviderName,
                effectiveModel,
                LocalLlmWorkloadKind.Embedding,
                LocalLlmRuntimeActivityKind.ModelPull,
                "Pulling missing pinned embedding model " + effectiveModel,
                DateTimeOffset.UtcNow));

            // A null preferred node lets EnsureModelAsync pull on the first node in routing order.
            if (!await EnsureModelAsync(effectiveModel, preferredNodeName: null, ct).ConfigureAwait(false))
            {
                _logger.LogWarning(
                    "Automatic pull failed for pinned Ollama embedding model {Model}",
                    effectiveModel);
                return EmbeddingModelAvailability.Missing;
            }

            // The cache is cleared again because a successful pull alone does not prove the model
            // appears in the listing.
            ClearModelCache();
            current = await TryGetAvailableModelsAsync(ct).ConfigureAwait(false);
            var finalAvailability = ClassifyEmbeddingModel(current, effectiveModel);
            if (finalAvailability is EmbeddingModelAvailability.Available)
            {
                _logger.LogInformation("Pinned Ollama embedding model {Model} is now installed", effectiveModel);
            }
            else
            {
                _logger.LogWarning(
                    "Ollama reported successful pull for {Model}, but the model was not visible in /api/tags after refresh",
                    effectiveModel);
            }

            return finalAvailability;
        }
        finally
        {
            // Releasing in finally keeps a failed or cancelled install from blocking later callers
            // forever.
            _embeddingModelInstallLock.Release();
        }
    }

    /// <summary>
    /// Returns null when no digest is expected or when the installed digest still matches;
    /// otherwise it returns a message saying the vector was discarded.
    /// </summary>
    public async Task<string?> VerifyEmbeddingArtifactUnchangedAsync(
        OllamaNodeState node,
        string model,
        string? expectedArtifactDigest,
        CancellationToken ct = default)
    {
        if (expectedArtifactDigest is null)
        {
            return null;
        }

        // forceRefresh asks for the node's current state, so a swap during inference is not hidden
        // by an older read.
        var (found, digest, _) = await GetInstalledArtifactDigestAsync(
            node,
            model,
            ct,
            forceRefresh: true).ConfigureAwait(false);
        // Only the observed digest is normalized and the comparison is ordinal, so
        // expectedArtifactDigest must already be in normalized form. When the model is not found
        // or the digest is null, the message reports "missing".
        return found && string.Equals(
               expectedArtifactDigest,
               EmbeddingModelIdentity.NormalizeDigest(digest),
               StringComparison.Ordinal)
            ? null
            : $"Ollama embedding artifact changed during inference for '{model}': expected {expectedArtifactDigest}, observed {digest ?? "missing"}. The vector was discarded.";
    }
}
