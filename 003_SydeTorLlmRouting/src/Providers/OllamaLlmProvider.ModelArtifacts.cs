/*
 * Picks which Ollama model to run, reads each installed model's size and digest from the server's
 * /api/tags listing, decides whether a model can serve LocalOnly privacy, and works out a context
 * window to preload. Fallback selection tries the caller's model, then the configured default,
 * then the detected default, then the installed models. Digest lookups share a cache keyed by
 * endpoint and normalized model name, with an expiry and a bound on its size. Warmup sizing
 * compares a granted window with one computed from model metadata and installed size, and records
 * the result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// LLM provider for Ollama local model serving.
/// </summary>
public partial class OllamaLlmProvider :
    ILlmModelCapabilityEvidenceProvider,
    ILlmProvider,
    ILlmModelCatalogProvider,
    IOllamaModelWarmup,
    ILlmProviderRuntimeReadiness,
    ILlmProviderExecutionContract,
    IToolUseProviderSource,
    ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Turns a null listing from TryGetAvailableModelsAsync into an empty list, so callers never
    /// need a null check.
    /// </summary>
    private async Task<List<string>> GetAvailableModelsAsync(CancellationToken ct = default) =>
        await TryGetAvailableModelsAsync(ct).ConfigureAwait(false) ?? [];

    private async Task<string> GetSmartFallbackModelAsync(string? model = null)
    {
        if (!string.IsNullOrEmpty(model))
        {
            // A model the caller names explicitly is never swapped for another: if it is
            // incompatible, the method throws instead of falling back.
            if (!LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(model))
                throw new InvalidOperationException(
                    $"Ollama model artifact '{model}' is not compatible with this computer.");
            return model;
        }

        // The configured and detected defaults are skipped silently when incompatible, and the
        // search moves on to the next source.
        if (!string.IsNullOrEmpty(_options.DefaultModel) &&
            LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(_options.DefaultModel))
            return _options.DefaultModel;

        // Check if we detected a default model earlier
        if (_detectedDefaultModel != null &&
            LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(_detectedDefaultModel))
            return _detectedDefaultModel;

        // Otherwise, get first available model
        var available = await GetAvailableModelsAsync().ConfigureAwait(false);
        // Takes the first compatible model in listing order. If the listing is empty or nothing is
        // compatible, it returns the literal "llama3.2" without checking whether that model is
        // installed or compatible.
        return available.FirstOrDefault(LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess)
            ?? "llama3.2";
    }

    /// <summary>
    /// Returns 0 when the size is unknown: a non-success status, no matching model, a missing Size,
    /// or an HTTP, JSON or timeout failure. Only cancellation requested by the caller escapes as an
    /// exception.
    /// </summary>
    private async Task<long> GetInstalledArtifactBytesAsync(
        OllamaNodeState node, string model, CancellationToken ct)
    {
        try
        {
            using var http = CreateHttpClient(
                timeout: RequestMetadataTimeout,
                verifiedLocal: false,
                endpoint: node.Endpoint);
            using var response = await http.GetAsync($"{node.Endpoint}/api/tags", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return 0;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var tags = System.Text.Json.JsonSerializer.Deserialize<OllamaTagsResponse>(
                body, SydeTor.Abstractions.Serialization.SwarmJsonOptions.ExternalApi);
            var normalized = NormalizeOllamaModelName(model);
            // Both names are normalized before comparing, so different spellings of one model
            // match. The first match wins.
            return tags?.Models?.FirstOrDefault(
                candidate => NormalizeOllamaModelName(candidate.Name) == normalized)?.Size ?? 0;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // A client timeout reaches this handler as an OperationCanceledException while the
            // caller's token is still live, so it is logged and treated as an unknown size.
            _logger.LogDebug(ex, "Could not read the installed size of {Model} on {Node}", model, node.Name);
            return 0;
        }
    }

    /// <summary>
    /// Yields either Succeeded true with a digest, or false with a failure message. Digest failures
    /// never throw; only cancellation by the caller propagates.
    /// </summary>
    private async Task<(bool Succeeded, string? DigestSha256, string? Failure)> ResolveArtifactDigestAsync(
        OllamaNodeState node,
        string model,
        bool verifiedLocal,
        bool forceRefresh,
        CancellationToken ct)
    {
        var normalized = NormalizeOllamaModelName(model);
        // The endpoint is part of the key, so the same model name on two nodes is cached
        // separately.
        var cacheKey = $"{node.Endpoint}|{normalized}";
        // An expired entry counts as a miss. forceRefresh skips the cache read, but the fresh
        // result is still written back.
        if (!forceRefresh &&
            _artifactDigestCache.TryGetValue(cacheKey, out var cached) &&
            cached.ExpiresAtUtc > DateTime.UtcNow)
        {
            return (true, cached.Digest, null);
        }

        try
        {
            using var http = CreateHttpClient(
                timeout: null,
                verifiedLocal: verifiedLocal,
                endpoint: node.Endpoint);
            // The linked source caps both the request and the body read at 5 seconds while still
            // honoring the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestMetadataTimeout);
            using var response = await http
                .GetAsync($"{node.Endpoint}/api/tags", timeout.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, null, $"/api/tags returned {(int)response.StatusCode}");

            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            var tags = JsonSerializer.Deserialize<OllamaTagsResponse>(
                body,
                SydeTor.Abstractions.Serialization.SwarmJsonOptions.ExternalApi);
            // SingleOrDefault throws if two entries normalize to the same name. The general catch
            // turns that into a failure message.
            var match = tags?.Models?
                .SingleOrDefault(candidate =>
                    NormalizeOllamaModelName(candidate.Name) == NormalizeOllamaModelName(model));
            // A null digest is a failure. The message tells a missing model apart from a model
            // listed without a usable digest.
            var digest = SydeTor.Abstractions.LlmRouting.EmbeddingModelIdentity.NormalizeDigest(match?.Digest);
            if (digest is null)
                return (false, null, match is null
                    ? "model is absent from /api/tags"
                    : "model digest is absent from /api/tags");

            // Bounded entry count so the cache cannot grow forever.
            if (_artifactDigestCache.Count >= 128)
            {
                // Removes whichever key enumeration yields first, not necessarily the oldest. One
                // key is removed per insert.
                var evictKey = _artifactDigestCache.Keys.FirstOrDefault();
                if (evictKey is not null)
                    _artifactDigestCache.TryRemove(evictKey, out _);
            }

            _artifactDigestCache[cacheKey] = new ArtifactDigestCacheEntry(
                digest,
                DateTime.UtcNow.Add(ArtifactDigestCacheTtl));
            return (true, digest, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, including the 5-second timeout, becomes a failure string
            // instead of an exception.
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the model may run under LocalOnly, otherwise the reason it is blocked. The
    /// checks run in this order: cloud-backed name, unavailable metadata, remote model or host,
    /// incomplete metadata or missing weights.
    /// </summary>
    private async Task<string?> ResolveExecutionFailureAsync(
        OllamaNodeState node,
        string model,
        bool requireArtifact,
        CancellationToken ct)
    {
        if (OllamaModelLocalityPolicy.IsCloudBacked(model))
            return $"Ollama cloud-backed model '{model}' cannot satisfy LocalOnly privacy.";

        var metadata = await TryGetModelMetadataAsync(
            node,
            model,
            ct,
            RequestMetadataTimeout,
            requireArtifact).ConfigureAwait(false);
        if (metadata is null)
            return
                $"Ollama could not prove that model '{model}' executes on this device; LocalOnly inference was blocked.";

        // A non-blank RemoteModel blocks the model even when its name and host look local.
        if (!string.IsNullOrWhiteSpace(metadata.RemoteModel) ||
            OllamaModelLocalityPolicy.IsCloudBacked(model, metadata.RemoteHost))
        {
            return $"Ollama model '{model}' is cloud-backed and cannot satisfy LocalOnly privacy.";
        }

        // && binds tighter than ||, so the installed-weights check runs only when requireArtifact
        // is true.
        if (!metadata.HasRecognizedMetadata ||
            requireArtifact && !OllamaModelLocalityPolicy.HasInstalledWeights(metadata.ModelInfo))
        {
            return
                $"Ollama returned incomplete locality metadata for model '{model}'; LocalOnly inference was blocked.";
        }

        return null;
    }

    /// <summary>
    /// Works out the context window to preload for the model on the tool-use node
    /// and records it as the model's maximum window.
    /// </summary>
    private async Task<int?> ResolveWarmupContextWindowAsync(string model, CancellationToken ct = default)
    {
        // Both early exits return null before any metadata request is made.
        if (IsContextWindowGrowthBlocked(model))
            return null;

        var node = SelectToolUseNode();
        if (!await IsNativeRuntimeAsync(node, ct).ConfigureAwait(false))
            return null;

        // Holds a window granted earlier for this model, or null if there is none.
        int? contextWindow = TryGetContextWindowGrant(model, out var granted) ? granted : null;

        // Cap the preload at its own tighter timeout: the only cost of abandoning a slow
        // load is a slower first request, never a hung process.
        using var preloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        preloadTimeout.CancelAfter(RequestMetadataTimeout);
        // Stays null if the metadata is missing, has no readable profile, or arrives too late.
        int? maximumWindow = null;
        try
        {
            var metadata = await TryGetModelMetadataAsync(
                    node,
                    model,
                    preloadTimeout.Token,
                    RequestMetadataTimeout,
                    false)
                .ConfigureAwait(false);
            var profile = OllamaContextWindowSizing.ReadProfile(metadata?.ModelInfo);
            if (profile is not null)
            {
                var installedBytes = await GetInstalledArtifactBytesAsync(
                    node,
                    model,
                    preloadTimeout.Token).ConfigureAwait(false);
                // installedBytes may be 0 when the size lookup failed, and it is passed on
                // unchanged.
                maximumWindow = OllamaContextWindowSizing.MaximumWindow(profile, installedBytes);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only this method's own timeout is swallowed here. Cancellation by the caller still
            // propagates.
            _logger.LogDebug(
                "Ollama on {Node} did not describe {Model} in time to size its largest window",
                node.Name,
                model);
        }

        // The larger window wins, and either value is used alone when the other is null. For
        // example, granted 8192 and sized 32768 gives 32768; granted 65536 and sized 32768 gives
        // 65536; both null gives null.
        var warmContextWindow = contextWindow is { } granted64 &&
                                (maximumWindow is not { } sizedWindow || granted64 > sizedWindow)
                ? granted64
                : maximumWindow;
        // Records a window only when one exists, and nothing is recorded when _contextWindows is
        // null.
        if (warmContextWindow is { } effectiveWarmWindow)
            _contextWindows?.RecordMaximumWindow(ProviderName, model, effectiveWarmWindow);

        return warmContextWindow;
    }
}
