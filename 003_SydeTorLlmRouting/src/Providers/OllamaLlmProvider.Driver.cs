/*
 * The native Ollama driver's state and its provider surface. Initialize turns the provider
 * definitions into nodes (one per server) and follows later replacements of the server set. The
 * ILlmProvider members run through CompleteAsync and the embedding path; readiness, warmup and
 * the execution contract answer from the runtime's own model list, /api/chat and the option names
 * of its API. Nodes are ordered with the healthy ones first; a request takes a slot on the first
 * node that has one free. Model lists, artifact digests, served-whole readings, context-window
 * grants and growth blocks are cached per driver.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Services;
using LlmFunction = string;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider
{
    /// <summary>The named client OllamaSetupClient.ConfigureHttpClient registers: no redirects, no proxy.</summary>
    private const string VerifiedLocalClient = "SydeTor.VerifiedLocalInference";

    private static readonly TimeSpan RequestMetadataTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ArtifactDigestCacheTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RuntimeVersionLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UnknownRuntimeVersionLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ContextWindowGrowthBlockLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ModelListLifetime = TimeSpan.FromSeconds(30);

    /// <summary>Chat requests stream by default; the "ollama_stream" setting turns it off per call.</summary>
    private static bool UseStreaming => true;

    private readonly OllamaProviderSetHolder _providersHolder;
    private readonly ConcurrentDictionary<string, ArtifactDigestCacheEntry> _artifactDigestCache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (bool ServesWhole, DateTime ExpiresAtUtc)> _nodeServesWhole = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _visionCapabilityCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _contextWindowGrants = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _contextWindowGrowthBlockedUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _embeddingModelInstallLock = new(1, 1);

    private IHttpClientFactory _httpClientFactory = null!;
    private ILogger<OllamaLlmProvider> _logger = null!;
    private string _providerName = OllamaProviderFamily.LocalDaemonName;
    private int _maxConcurrentRequestsPerNode = 1;
    /// <summary>The first server's definition: its default model and pull settings.</summary>
    private ILlmProviderDefinition _options = null!;
    private IReadOnlyList<OllamaNodeState> _nodes = [];
    private string? _detectedDefaultModel;
    private CachedModelList? _cachedModels;

    private IOllamaRuntimePreflight? _runtimePreflight;
    private ILlmRouteContextWindowObservations? _contextWindows;
    private ILocalLlmRuntimeManager? _localRuntimeManager;
    private IOllamaEmbeddingPlacementResolver? _embeddingPlacement;

    /// <summary>
    /// The intent vocabulary's keyword matchers per function type. No vocabulary ships with the
    /// driver, so the built-in set is empty until RebuildMatchersFromDictionary supplies one.
    /// </summary>
    private static readonly ConcurrentDictionary<LlmFunction, Regex> DefaultMatchPatterns = new(StringComparer.OrdinalIgnoreCase);
    private static ConcurrentDictionary<LlmFunction, Regex> _effectiveMatchPatterns = DefaultMatchPatterns;

    private sealed record ArtifactDigestCacheEntry(string Digest, DateTime ExpiresAtUtc);

    private sealed record CachedModelList(List<string> Models, DateTime ExpiresAtUtc);

    /// <summary>Retry means send again at the granted window; Error means fail as a context overflow; neither is an ordinary failure.</summary>
    private readonly record struct ContextOverflowResolution(bool Retry, string? Error);

    /// <summary>What /api/tags says of one model: whether a digest was found, the digest, and why not.</summary>
    private readonly record struct InstalledArtifactDigest(bool Available, string? Digest, string? Label);

    private void Initialize(
        IEnumerable<ILlmProviderDefinition> providers,
        IOptionsMonitor<LlmProviderSchedulingOptions>? schedulingOptionsMonitor,
        IOptions<ConcurrencyOptions> options,
        IHttpClientFactory httpClientFactory,
        ILogger<OllamaLlmProvider> logger)
    {
        var servers = providers.ToList();
        if (servers.Count == 0)
            throw new ArgumentException("At least one Ollama server must be named.", nameof(providers));
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _providerName = servers[0].ProviderName;
        _maxConcurrentRequestsPerNode = schedulingOptionsMonitor?.CurrentValue.MaxConcurrentRequests
                                        ?? options.Value.MaxConcurrentRequestsPerNode;
        // A fresh holder starts empty and takes this set; a shared holder already holds it.
        if (_providersHolder.ProviderSet.Providers.Count == 0)
            _providersHolder.Replace(new OllamaProviderSet(servers, OllamaProviderFamily.CanonicalCatalogName(_providerName)));
        ResetNodes(servers);
        _providersHolder.Replaced += set => ResetNodes(set.Providers);
    }

    /// <summary>The optional runtime services the host registered; any of them may be null.</summary>
    internal void UseRuntimeServices(
        IOllamaRuntimePreflight? runtimePreflight,
        ILlmRouteContextWindowObservations? contextWindows,
        ILocalLlmRuntimeManager? localRuntimeManager,
        IOllamaEmbeddingPlacementResolver? embeddingPlacement)
    {
        _runtimePreflight = runtimePreflight;
        _contextWindows = contextWindows;
        _localRuntimeManager = localRuntimeManager;
        _embeddingPlacement = embeddingPlacement;
    }

    /// <summary>New nodes for a new server set; what was learned about the old servers is dropped.</summary>
    private void ResetNodes(IReadOnlyList<ILlmProviderDefinition> servers)
    {
        if (servers.Count > 0) _options = servers[0];
        _nodes = servers.Select(server => new OllamaNodeState(server.ProviderName, server.Endpoint, _maxConcurrentRequestsPerNode)).ToList();
        ClearModelCache();
        _artifactDigestCache.Clear();
        _visionCapabilityCache.Clear();
        _nodeServesWhole.Clear();
        _detectedDefaultModel = null;
        _runtimePreflight?.InvalidateCache();
    }

    public string ProviderName => _providerName;
    public bool SupportsStreaming => true;
    public bool SupportsEmbeddings => true;
    public string DefaultEmbeddingModel => EmbeddingModelDefaults.Model;

    public bool SupportsModel(string model)
        => !string.IsNullOrWhiteSpace(model) && LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(model);

    /// <summary>Known only after /api/show reported the model's capabilities; unknown counts as no.</summary>
    public bool SupportsVision(string model)
        => !string.IsNullOrWhiteSpace(model) && _visionCapabilityCache.TryGetValue(NormalizeOllamaModelName(model), out var vision) && vision;

    public Task<LlmResponse> GenerateResponseAsync(string prompt, string model, Dictionary<string, object>? executionSettings = null)
        => CompleteAsync(prompt, model, executionSettings);

    /// <summary>Pieces reach onChunk as the stream delivers them; an answer that came back whole is passed on once.</summary>
    public async Task<LlmResponse> GenerateStreamingResponseAsync(string prompt, string model, Func<string, Task> onChunk, Dictionary<string, object>? executionSettings = null)
    {
        var streamed = false;
        var response = await CompleteAsync(prompt, model, executionSettings, onChunk: piece =>
        {
            streamed = true;
            return onChunk(piece);
        }).ConfigureAwait(false);
        if (response.Success && !streamed && response.Content.Length > 0)
            await onChunk(response.Content).ConfigureAwait(false);
        return response;
    }

    public Task<LlmResponse> GenerateVisionResponseAsync(string prompt, string imageBase64, string model, Dictionary<string, object>? executionSettings = null)
    {
        // Ollama takes bare base64; a data URI loses its prefix.
        var comma = imageBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? imageBase64.IndexOf(',') : -1;
        return CompleteAsync(prompt, model, executionSettings, images: [comma >= 0 ? imageBase64[(comma + 1)..] : imageBase64]);
    }

    Task<List<string>> ILlmProvider.GetAvailableModelsAsync() => GetAvailableModelsAsync(default);

    public async Task<(bool success, string message)> TestConnectivityAsync()
    {
        var (healthy, detail) = await CheckHealthAsync(default).ConfigureAwait(false);
        return (healthy, detail);
    }

    /// <summary>Every option Ollama's /api/chat takes for these parameters.</summary>
    public LlmProviderExecutionContractDescriptor ExecutionContract { get; } = new(
        "ollama-native-v1",
        new LlmProviderExecutionCapabilities(
            MaxOutputTokens: true, Temperature: true, TopP: true, Seed: true, Reasoning: true,
            StructuredOutput: true, Streaming: true, KeepAlive: true));

    /// <summary>
    /// The wire settings for these parameters under Ollama's option names, the provider's own
    /// experimental settings as given, and the request controls (the driver bounds its physical
    /// requests, so a request budget is accepted).
    /// </summary>
    public LlmProviderExecutionTranslation TranslateExecution(
        string model, LlmGenerationParameters parameters, LlmRequestControl control, IReadOnlyDictionary<string, object?>? providerExperimentalSettings = null)
    {
        var wire = new Dictionary<string, object>();
        var diagnostics = new List<LlmExecutionParameterDiagnostic>();
        void Apply(string parameter, string key, object value)
        {
            wire[key] = value;
            diagnostics.Add(new LlmExecutionParameterDiagnostic(parameter, LlmExecutionParameterDisposition.Applied));
        }

        if (parameters.MaxOutputTokens is > 0 and var maxTokens) Apply(nameof(parameters.MaxOutputTokens), "num_predict", maxTokens);
        if (parameters.Temperature is { } temperature) Apply(nameof(parameters.Temperature), "temperature", temperature);
        if (parameters.StructuredOutput != LlmStructuredOutputMode.None) Apply(nameof(parameters.StructuredOutput), "format", "json");
        if (parameters.Reasoning != LlmReasoningMode.ProviderDefault)
            Apply(nameof(parameters.Reasoning), "think", parameters.Reasoning != LlmReasoningMode.Disabled);
        Apply(nameof(parameters.Stream), "ollama_stream", parameters.Stream);
        foreach (var (key, value) in providerExperimentalSettings ?? new Dictionary<string, object?>())
            if (value is not null && !key.StartsWith("__sydetor", StringComparison.Ordinal))
                wire[key] = value;
        LlmProviderWireControls.Apply(wire, control, supportsPhysicalRequestBudget: true);
        return new LlmProviderExecutionTranslation(wire.ToDictionary(pair => pair.Key, pair => (object?)pair.Value), diagnostics);
    }

    /// <summary>Ready when a reachable node lists the model; the reason names a model that is not installed.</summary>
    public async Task<(bool Ready, string Reason)> CheckRuntimeReadinessAsync(string model, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(model))
            return (false, "No Ollama model was named.");
        if (!LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(model))
            return (false, $"Ollama model artifact '{model}' is not compatible with this computer.");
        var installed = await TryGetAvailableModelsAsync(cancellationToken).ConfigureAwait(false);
        if (installed is null)
            return (false, "Ollama is not running or no configured Ollama node is reachable.");
        var wanted = NormalizeOllamaModelName(model);
        return installed.Any(name => NormalizeOllamaModelName(name) == wanted)
            ? (true, $"Ollama serves '{model}'.")
            : (false, $"Ollama model '{model}' is not installed.");
    }

    /// <summary>
    /// Loads the model with an empty chat so the first real request finds it resident, at the
    /// largest window sized for it, and learns whether it sees images. Failures are only logged.
    /// </summary>
    public async Task PreloadModelAsync(string model, CancellationToken ct = default)
    {
        try
        {
            var node = SelectToolUseNode();
            var window = await ResolveWarmupContextWindowAsync(model, ct).ConfigureAwait(false);
            var request = new OllamaChatRequest
            {
                Model = model,
                Stream = false,
                Options = window is { } tokens ? new Dictionary<string, object> { ["num_ctx"] = tokens } : null
            };
            using var http = CreateHttpClient(TimeSpan.FromMinutes(5), endpoint: node.Endpoint);
            using var response = await http.PostAsJsonAsync($"{node.Endpoint}/api/chat", request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                _logger.LogDebug("Ollama on {Node} did not preload {Model}: {Status}", node.Name, model, (int)response.StatusCode);
            await ProbeVisionCapabilityAsync(node, model, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException or JsonException)
        {
            _logger.LogDebug(ex, "Ollama preload of {Model} failed", model);
        }
    }

    /// <summary>Nodes in routing order: those not cooling down, or all of them (cooled last) when asked to refresh or none is healthy.</summary>
    private IReadOnlyList<OllamaNodeState> GetOrderedNodesForRouting(bool forceRefresh)
    {
        var nodes = _nodes;
        var healthy = nodes.Where(node => !node.IsCoolingDown).ToList();
        return forceRefresh || healthy.Count == 0
            ? [.. healthy, .. nodes.Where(node => node.IsCoolingDown)]
            : healthy;
    }

    /// <summary>A slot on the first node in routing order that has one free, else a wait for the first node.</summary>
    private async Task<OllamaNodeLease> AcquireNodeLeaseAsync(IReadOnlyDictionary<string, object>? executionSettings, CancellationToken ct)
    {
        var ordered = GetOrderedNodesForRouting(false);
        if (ordered.Count == 0)
            throw new InvalidOperationException("No Ollama server is configured.");
        foreach (var node in ordered)
            if (node.Slots.Wait(0))
                return new OllamaNodeLease(node);
        await ordered[0].Slots.WaitAsync(ct).ConfigureAwait(false);
        return new OllamaNodeLease(ordered[0]);
    }

    /// <summary>Tool turns and metadata reads go to the first node in routing order.</summary>
    private OllamaNodeState SelectToolUseNode()
        => GetOrderedNodesForRouting(false).FirstOrDefault()
           ?? throw new InvalidOperationException("No Ollama server is configured.");

    /// <summary>
    /// A client for one node. Loopback nodes and requests that must reach exactly the admitted
    /// server use the verified local client; a null timeout keeps the client's default.
    /// </summary>
    private HttpClient CreateHttpClient(TimeSpan? timeout = null, bool verifiedLocal = false, string? endpoint = null)
    {
        var client = verifiedLocal || (endpoint is not null && IsLoopbackEndpoint(endpoint))
            ? _httpClientFactory.CreateClient(VerifiedLocalClient)
            : _httpClientFactory.CreateClient();
        if (timeout is { } limit)
            client.Timeout = limit;
        return client;
    }

    private static bool IsLoopbackEndpoint(string endpoint)
        => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.IsLoopback;

    private static string NormalizeOllamaModelName(string? model) => ManagedOllamaArtifact.ModelKey(model ?? "");

    /// <summary>The first node that lists its models gives the list, its endpoint and no error.</summary>
    private async Task<(List<string> Models, string? HealthyNode, string? LastError)> ReadModelListAsync(CancellationToken ct)
    {
        string? lastError = null;
        foreach (var node in GetOrderedNodesForRouting(false))
        {
            var (ok, models, error) = await GetModelsFromNodeAsync(node, RequestMetadataTimeout, ct).ConfigureAwait(false);
            if (ok)
            {
                node.MarkSuccess();
                // The first installed chat model is the default when neither the caller nor the
                // definition names one.
                _detectedDefaultModel ??= models.FirstOrDefault(name =>
                    !ModelWorkloadFamilies.IsEmbeddingOnly(name) && LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(name));
                return (models, node.Endpoint, null);
            }

            node.MarkFailure(error ?? "model list failed");
            lastError = $"{node.Name}: {error}";
        }

        return ([], null, lastError ?? "No Ollama server is configured.");
    }

    /// <summary>The installed models, kept for a short while; null when no node answered.</summary>
    private async Task<List<string>?> TryGetAvailableModelsAsync(CancellationToken ct)
    {
        if (_cachedModels is { } cached && cached.ExpiresAtUtc > DateTime.UtcNow)
            return cached.Models;
        var (models, healthyNode, _) = await ReadModelListAsync(ct).ConfigureAwait(false);
        if (healthyNode is null)
            return null;
        _cachedModels = new CachedModelList(models, DateTime.UtcNow + ModelListLifetime);
        return models;
    }

    private void ClearModelCache() => _cachedModels = null;

    private Task<bool> HasReachableNodeAsync(CancellationToken ct) => CheckConnectivityAsync(RequestMetadataTimeout, ct);

    private static EmbeddingModelAvailability ClassifyEmbeddingModel(IReadOnlyList<string>? installed, string model)
    {
        if (installed is null) return EmbeddingModelAvailability.RuntimeUnreachable;
        var wanted = NormalizeOllamaModelName(model);
        return installed.Any(name => NormalizeOllamaModelName(name) == wanted)
            ? EmbeddingModelAvailability.Available
            : EmbeddingModelAvailability.Missing;
    }

    private async Task<InstalledArtifactDigest> GetInstalledArtifactDigestAsync(
        OllamaNodeState node, string model, CancellationToken ct, bool forceRefresh = false, bool verifiedLocal = false)
    {
        var (found, digest, failure) = await ResolveArtifactDigestAsync(node, model, verifiedLocal, forceRefresh, ct).ConfigureAwait(false);
        return new InstalledArtifactDigest(found, digest, found ? null : failure);
    }

    /// <summary>
    /// The app fixes the artifact of its embedding models (EmbeddingModelDefaults), so a request
    /// for one is admitted only while that exact artifact is installed. Other models carry no
    /// required digest and get no lease.
    /// </summary>
    private async Task<OllamaArtifactDispatchLease?> AdmitArtifactAsync(OllamaNodeState node, string model, CancellationToken ct)
    {
        var pinned = EmbeddingModelDefaults.IsPinnedModel(model) ? EmbeddingModelDefaults.ArtifactDigest
            : string.Equals(model.Trim(), EmbeddingModelDefaults.LegacyModel8B, StringComparison.OrdinalIgnoreCase) ? EmbeddingModelDefaults.LegacyArtifactDigest
            : null;
        if (pinned is null)
            return null;
        var installed = await GetInstalledArtifactDigestAsync(node, model, ct, forceRefresh: true).ConfigureAwait(false);
        if (!installed.Available || !ManagedOllamaArtifact.SameDigest(pinned, installed.Digest ?? ""))
            throw new InvalidOperationException(
                $"Ollama artifact for '{model}' on {node.Name} is not the approved version (expected {pinned}, observed {installed.Digest ?? "missing"}). Reinstall it with: ollama pull {model}");
        return new OllamaArtifactDispatchLease(node.Endpoint, model, pinned);
    }

    /// <summary>Local work stops when the machine goes on battery unless the request is protected.</summary>
    private static IDisposable ProtectPower(LlmInteractivity interactivity, CancellationToken requestToken, out CancellationToken ct)
        => LocalInferencePowerPolicy.Default.Protect(interactivity, requestToken, out ct);

    /// <summary>A pull of a model the server reported missing, unless the runtime preflight defers it to the router.</summary>
    private async Task<bool> TryAutoPullMissingModelAsync(OllamaNodeState node, string model, CancellationToken ct)
    {
        if (_runtimePreflight is not null)
        {
            var decision = await _runtimePreflight.DecideMissingModelAutoPullAsync(node.Endpoint, model, ct).ConfigureAwait(false);
            if (decision.Action != OllamaMissingModelAction.PullRequestedModel)
            {
                _logger.LogInformation("Ollama automatic pull of {Model} was declined: {Reason}", model, decision.Reason);
                return false;
            }
        }

        var pulled = await EnsureModelAsync(model, node.Name, ct).ConfigureAwait(false);
        if (pulled) _runtimePreflight?.InvalidateCache();
        return pulled;
    }

    private bool TryGetContextWindowGrant(string model, out int window)
        => _contextWindowGrants.TryGetValue(NormalizeOllamaModelName(model), out window);

    private void GrantContextWindow(string model, int window) => _contextWindowGrants[NormalizeOllamaModelName(model)] = window;

    /// <summary>A window that failed to load blocks growth for a while; the model's grant is dropped with it.</summary>
    private void BlockContextWindowGrowth(string model)
    {
        var key = NormalizeOllamaModelName(model);
        _contextWindowGrowthBlockedUntil[key] = DateTime.UtcNow + ContextWindowGrowthBlockLifetime;
        _contextWindowGrants.TryRemove(key, out _);
    }

    private bool IsContextWindowGrowthBlocked(string model)
        => _contextWindowGrowthBlockedUntil.TryGetValue(NormalizeOllamaModelName(model), out var until) && until > DateTime.UtcNow;

    /// <summary>A runtime that refused an oversized request is known to serve requests whole.</summary>
    private void RecordRuntimeServesWhole(OllamaNodeState node)
        => _nodeServesWhole[node.Endpoint] = (true, DateTime.UtcNow + RuntimeVersionLifetime);

    private async Task EnsureLocalOnlyToolUseAsync(OllamaNodeState node, string model, CancellationToken ct, bool requireArtifact)
    {
        var rejection = await ResolveExecutionFailureAsync(node, model, requireArtifact, ct).ConfigureAwait(false);
        if (rejection is not null)
            throw new InvalidOperationException(rejection);
    }
}

/// <summary>Where on the device an embedding request runs: GPU layers and CPU threads for one pinned artifact.</summary>
public interface IOllamaEmbeddingPlacementResolver
{
    Task<OllamaEmbeddingPlacement?> ResolveAsync(string endpoint, string model, string expectedArtifactDigest, CancellationToken ct);
}
