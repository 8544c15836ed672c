using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions;
using SydeTor.Abstractions.Agents;
using SydeTor.Abstractions.LlmRouting;
using LlmFunction = string;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
///     <para>Implements the <see cref="ILlmProvider" /> contract against a local Ollama HTTP daemon. The provider translates the swarm's function-shaped
///     <see cref="LlmRequest" /> to Ollama's <c>POST /api/chat</c> JSON schema (with <c>tools</c> and <c>format</c> payloads), maps the response back to
///     <see cref="LlmResponse" /> with a populated <see cref="LlmToolUse" /> when the model emitted a structured tool call.</para>
///     <para>Ollama's tool-calling response shape differs from the OpenAI `tool_calls` discriminated union: tool arguments arrive as a JSON object
///     rather than a string, and the parallel-call workaround is to emit a separate <c>tool_calls</c> entry per invocation. The driver tolerates both
///     shapes and also extracts the call from a JSON object inside the model's <c>content</c> field for Ollama builds that predate the structured
///     <c>tools</c> API surface (Ollama &lt;0.9.x).</para>
/// </summary>
public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, IOllamaModelWarmup, ILlmProviderRuntimeReadiness,
    ILlmProviderExecutionContract, IToolUseProviderSource, ILocalRuntimeServerChangeObserver {
    /// <summary>
    ///     The actual <c>system</c>-array index a <c>cache_control</c> marker was placed at on the most recent build, or
    ///     <c>null</c> when no marker was placed (caching disabled, or the snapshot had no <c>System</c> role). Test seam
    ///     for <see cref="ILlmProvider" /> implementations that mirror Claude's caching into a wire format with an analogous
    ///     breakpoint.
    /// </summary>
    public int? LastCacheControlSystemArrayIndex { get; internal set; }
    /// <summary>
    ///     Rebuilds the cached semantic-match regexes against the supplied intent vocabulary. Called once per boot via the host-
    ///     side <see cref="OllamaIntentDictionary" /> monitor; production regexes default to the built-in vocabulary until the
    ///     rebuild fires.
    /// </summary>
    public static void RebuildMatchersFromDictionary(IReadOnlyDictionary<LlmFunction, IReadOnlyList<string>> groups) {
        // A null or empty vocabulary falls back to the built-in patterns, so a blank dictionary
        // never leaves the matchers empty. The whole map is swapped in one assignment rather than
        // edited in place, so a concurrent reader sees either the old set or the new one, never a
        // mix.
        _effectiveMatchPatterns = groups is null || groups.Count == 0
            ? DefaultMatchPatterns
            : new ConcurrentDictionary<LlmFunction, Regex>(groups.Select(pair => new KeyValuePair<LlmFunction, Regex>(
                pair.Key,
                SemanticMatchHelper.BuildKeywordRegex(pair.Value))));
    }

    /// <summary>Builds one Ollama provider for a connected native Ollama server.</summary>
    public OllamaLlmProvider(ILlmProviderDefinition provider, IOptionsMonitor<LlmProviderSchedulingOptions>? schedulingOptionsMonitor, IOptions<ConcurrencyOptions> options,
        IHttpClientFactory httpClientFactory, ILogger<OllamaLlmProvider> logger) : this(new[] { provider }, schedulingOptionsMonitor, options, httpClientFactory,
        logger) { }

    /// <summary>Builds one connector over every asset-backed Ollama server, sharing the global slot-maintenance coordinator across them.</summary>
    public OllamaLlmProvider(IEnumerable<ILlmProviderDefinition> providers,
        IOptions<ConcurrencyOptions> options, IHttpClientFactory httpClientFactory, ILogger<OllamaLlmProvider> logger) : this(providers, null, options,
        httpClientFactory, logger) { }

    /// <summary>
    /// Both public constructors funnel here. The scheduling monitor may be null (the multi-server
    /// overload always passes null), so it is the one dependency not checked below.
    /// </summary>
    private OllamaLlmProvider(IEnumerable<ILlmProviderDefinition> providers, IOptionsMonitor<LlmProviderSchedulingOptions>? schedulingOptionsMonitor, IOptions<ConcurrencyOptions> options,
        IHttpClientFactory httpClientFactory, ILogger<OllamaLlmProvider> logger) {
        // Arguments are checked before the holder is created or initialization runs, so a missing
        // dependency fails at construction instead of on first request.
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(logger);
        // Each instance built through this path gets its own holder, so later server-set
        // replacements apply only to this provider.
        _providersHolder = new OllamaProviderSetHolder();
        Initialize(providers, schedulingOptionsMonitor, options, httpClientFactory, logger);
    }

    /// <summary>
    /// This overload reuses an existing holder and initializes from whatever provider set the
    /// holder currently has, instead of taking a fresh list.
    /// </summary>
    private OllamaLlmProvider(OllamaProviderSetHolder providersHolder,
        IOptionsMonitor<LlmProviderSchedulingOptions>? schedulingOptionsMonitor, IOptions<ConcurrencyOptions> options, IHttpClientFactory httpClientFactory,
        ILogger<OllamaLlmProvider> logger) {
        // The holder is assigned before initialization because the next line reads the providers
        // from it.
        _providersHolder = providersHolder;
        // Initialization sees only the set present at this moment; later changes arrive through
        // the server-change callback.
        Initialize(_providersHolder.ProviderSet.Providers, schedulingOptionsMonitor, options, httpClientFactory, logger);
    }

    /// <summary>Refreshes every server's model set and capabilities when the host's local runtime inventory changes.</summary>
    public void OnLocalRuntimeServerChanged(string providerName) => _providersHolder.Replace(AssetBackedLlmProviders.ForLocalServers(_providersHolder.ProviderSet.BackendType));
}
