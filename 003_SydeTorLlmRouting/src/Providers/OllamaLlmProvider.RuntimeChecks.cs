/*
 * Checks that an Ollama node is still the one a run was planned against. The version lookup
 * returns null instead of throwing on HTTP, JSON or timeout failures. The artifact and turn-target
 * checks throw InvalidOperationException to block inference when the endpoint or the installed
 * model digest no longer matches. Both digest lookups pass a forced refresh. The vision probe
 * writes a model's vision capability into a shared cache.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, ILlmModelCatalogProvider, IOllamaModelWarmup, ILlmProviderRuntimeReadiness, ILlmProviderExecutionContract, IToolUseProviderSource, ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Returns the string "version" property of the node's /api/version JSON, so {"version":"x"}
    /// yields "x". It returns null on a non-success status, a non-object root or a missing or
    /// non-string property.
    /// </summary>
    private async Task<string?> TryGetRuntimeVersionAsync(OllamaNodeState node, CancellationToken ct)
    {
        try
        {
            using var http = CreateHttpClient(RequestMetadataTimeout);
            using var response = await http.GetAsync($"{node.Endpoint}/api/version", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            string payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("version", out var version)
                && version.ValueKind == JsonValueKind.String
                    ? version.GetString()
                    : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // Cancellations that ct did not request, such as a client timeout, also land here. A
            // cancellation that ct did request is rethrown by the filter above.
            _logger.LogDebug(ex, "Ollama on {Node} did not report its version", node.Name);
            return null;
        }
    }

    /// <summary>
    /// Verifies that the installed artifact still matches the digest required
    /// by the install lease.
    /// </summary>
    private async Task EnsureOllamaTextArtifactAsync(OllamaNodeState node, string model, CancellationToken ct, OllamaArtifactDispatchLease? lease)
    {
        string? expected = lease?.RequiredDigest;
        // Without a lease or a required digest there is nothing to verify, so the call passes.
        if (expected == null) return;
        var installed = await GetInstalledArtifactDigestAsync(node, model, ct, forceRefresh: true).ConfigureAwait(false);
        // A missing artifact fails the same way as a different digest.
        if (!installed.Available || !ManagedOllamaArtifact.SameDigest(expected, installed.Digest))
            throw new InvalidOperationException("The installed Ollama artifact no longer matches this run. Refresh and activate the exact version before inference.");
    }

    private async Task EnsureTurnTargetAsync(OllamaNodeState node, LlmToolChatTurn turn, CancellationToken ct)
    {
        string? requiredEndpoint = turn.RequiredEndpoint;
        if (requiredEndpoint != null && new Uri(node.Endpoint.TrimEnd('/')) != new Uri(requiredEndpoint.TrimEnd('/')))
            throw new InvalidOperationException("The local inference endpoint changed. Refresh the task's available models.");

        // Local-only turns get an extra tool-use check before the digest comparison.
        if (turn.Privacy == LlmPrivacyClass.LocalOnly)
            await EnsureLocalOnlyToolUseAsync(node, turn.Model, ct, turn.RequiredEndpoint != null).ConfigureAwait(false);

        string? expectedDigest = turn.ExpectedArtifactDigest;
        if (expectedDigest == null) return;

        var (found, observedDigest, _) = await GetInstalledArtifactDigestAsync(node, turn.Model, ct, true, turn.RequiredEndpoint != null).ConfigureAwait(false);
        // Both digests are normalized before the ordinal comparison. The error message reports
        // "missing" when no digest was observed.
        if (!found || !string.Equals(
                EmbeddingModelIdentity.NormalizeDigest(expectedDigest),
                EmbeddingModelIdentity.NormalizeDigest(observedDigest),
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Ollama text artifact mismatch for '{turn.Model}': expected {expectedDigest}, observed {observedDigest ?? "missing"}. Inference was blocked.");
        }
    }

    private async Task ProbeVisionCapabilityAsync(
        OllamaNodeState node, string model, CancellationToken cancellationToken)
    {
        var show = await TryGetModelMetadataAsync(node, model, cancellationToken).ConfigureAwait(false);
        if (show?.Capabilities is not null)
        {
            // Only a response with a capabilities list updates the cache, keyed by normalized
            // model name; otherwise any earlier entry stays. A list such as
            // ["completion","Vision"] stores true, because the match ignores case.
            _visionCapabilityCache[NormalizeOllamaModelName(model)] =
                show.Capabilities.Any(capability => capability.Equals("vision", StringComparison.OrdinalIgnoreCase));
        }
    }
}
