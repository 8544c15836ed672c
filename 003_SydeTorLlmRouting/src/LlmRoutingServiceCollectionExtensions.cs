/*
 * Registers the routing part: the host's settings store, usage tracker, key provider, capability
 * and cost services as the options name them, the cooldown state, the provider registry, the
 * providers the options select, the lane route selector, an in-memory routing audit store unless
 * the host registered its own, and the router behind ILlmRouter. The local Ollama server is reached
 * through the native driver (its /api endpoints), LM Studio through its OpenAI-compatible endpoint,
 * the Grok, Gemini, Claude Code and Codex CLIs through the subscription CLI process runner. The router also takes whatever
 * Model Scout, routing policy store, governor, route advisors, alert sink, activity signal, lane
 * inventory, model catalog, lane preferences and frontier gate the host registers. Providers are registered as
 * ILlmProvider services and the registry is built from all of them, so a host may add its own.
 * AddSydeTorModelScout adds Model Scout over the host's candidate source.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Diagnostics;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;
using SydeTor.LlmRouting.ToolUse;

namespace SydeTor.LlmRouting;

/// <summary>The hosted providers a host may register.</summary>
[Flags]
public enum LlmCloudProviders
{
    None = 0,
    OpenAI = 1,
    Claude = 2,
    Gemini = 4,
    Venice = 8,
    /// <summary>The providers the app's setup offers.</summary>
    Default = OpenAI | Claude | Gemini
}

/// <summary>Whether an Ollama server is registered.</summary>
public enum OllamaRegistration
{
    None,
    /// <summary>The Ollama server on this machine: at OLLAMA_HOST when that is set, else at its standard port.</summary>
    Local
}

/// <summary>What AddSydeTorLlmRouting registers.</summary>
public sealed class SydeTorLlmRoutingOptions
{
    internal const string LocalLMStudioEndpoint = "http://localhost:1234/v1";

    private readonly List<Action<IServiceCollection>> _registrations = [];

    public LlmCloudProviders CloudProviders { get; set; } = LlmCloudProviders.Default;
    public OllamaRegistration Ollama { get; set; } = OllamaRegistration.None;
    public bool IncludeLMStudio { get; set; }
    public bool IncludeSubscriptionCliProviders { get; set; }
    public bool IncludeDynamicRoutingAdvisors { get; set; }
    /// <summary>Lets ChatWithToolsAsync use the providers' tool-use adapters.</summary>
    public bool IncludeToolUseProviders { get; set; }

    public void UseSettingsProvider(Func<IServiceProvider, ILlmSettingsProvider> factory, ServiceLifetime lifetime = ServiceLifetime.Singleton)
        => _registrations.Add(s => s.Add(new ServiceDescriptor(typeof(ILlmSettingsProvider), factory, lifetime)));

    public void UseUsageTracker(Func<IServiceProvider, ILlmUsageTracker> factory, ServiceLifetime lifetime = ServiceLifetime.Singleton)
        => _registrations.Add(s => s.Add(new ServiceDescriptor(typeof(ILlmUsageTracker), factory, lifetime)));

    public void UseApiKeyProvider<T>(ServiceLifetime lifetime = ServiceLifetime.Singleton) where T : class, ILlmApiKeyProvider
        => _registrations.Add(s => s.Add(new ServiceDescriptor(typeof(ILlmApiKeyProvider), typeof(T), lifetime)));

    public void UseCapabilitiesService<T>(ServiceLifetime lifetime = ServiceLifetime.Singleton) where T : class, ILlmCapabilitiesService
        => _registrations.Add(s => s.Add(new ServiceDescriptor(typeof(ILlmCapabilitiesService), typeof(T), lifetime)));

    public void UseCostService<T>(ServiceLifetime lifetime = ServiceLifetime.Singleton) where T : class, ILlmCostService
        => _registrations.Add(s => s.Add(new ServiceDescriptor(typeof(ILlmCostService), typeof(T), lifetime)));

    internal void ApplyRegistrations(IServiceCollection services)
    {
        foreach (var registration in _registrations)
            registration(services);
    }
}

public static class LlmRoutingServiceCollectionExtensions
{
    public static IServiceCollection AddSydeTorLlmRouting(this IServiceCollection services, Action<SydeTorLlmRoutingOptions>? configure = null)
    {
        var options = new SydeTorLlmRoutingOptions();
        configure?.Invoke(options);
        options.ApplyRegistrations(services);

        services.AddHttpClient();
        services.AddLogging();
        services.TryAddSingleton(options);
        services.TryAddSingleton<LlmRouteCooldownState>(_ => new LlmRouteCooldownState());

        if (options.CloudProviders.HasFlag(LlmCloudProviders.OpenAI))
            services.AddSingleton<ILlmProvider, OpenAILlmProvider>();
        if (options.CloudProviders.HasFlag(LlmCloudProviders.Claude))
            services.AddSingleton<ILlmProvider, ClaudeLlmProvider>();
        if (options.CloudProviders.HasFlag(LlmCloudProviders.Gemini))
            services.AddSingleton<ILlmProvider, GeminiLlmProvider>();
        if (options.CloudProviders.HasFlag(LlmCloudProviders.Venice))
        {
            services.AddOptions<VeniceProviderOptions>();
            services.AddSingleton<ILlmProvider, VeniceLlmProvider>();
        }

        if (options.Ollama == OllamaRegistration.Local)
            AddLocalOllama(services);
        // LM Studio speaks the OpenAI-compatible API without a key, so it is a configured
        // compatible source under the provider name its kind gives.
        if (options.IncludeLMStudio)
            AddLocalServer(services, "LMStudio", SydeTorLlmRoutingOptions.LocalLMStudioEndpoint, "local-model");
        if (options.IncludeSubscriptionCliProviders)
            AddSubscriptionCliProviders(services);

        services.TryAddSingleton<ILlmProviderRegistry, LlmProviderRegistry>();
        services.TryAddSingleton<ILaneRouteSelector, Routing.LaneRouteSelector>();
        services.TryAddSingleton<ILlmRoutingAuditStore, InMemoryLlmRoutingAuditStore>();
        services.TryAddSingleton<LlmRouter>(sp => new LlmRouter(
            sp.GetRequiredService<ILlmProviderRegistry>(),
            sp.GetRequiredService<ILlmSettingsProvider>(),
            sp.GetRequiredService<ILogger<LlmRouter>>(),
            sp.GetRequiredService<LlmRouteCooldownState>(),
            sp.GetService<ILlmUsageTracker>(),
            sp.GetService<ILlmCostService>(),
            sp.GetRequiredService<SydeTorLlmRoutingOptions>(),
            sp.GetRequiredService<ILlmRoutingAuditStore>(),
            sp.GetService<IModelScout>(),
            sp.GetService<IRoutingPolicyStore>(),
            sp.GetService<ILlmApiKeyProvider>(),
            sp.GetService<IBudgetPressureSource>()
                ?? (sp.GetService<ILlmUsageTracker>() is { } usage ? new UsageBudgetPressureSource(usage, sp.GetService<IRoutingPolicyStore>()) : null),
            sp.GetService<ILlmRoutingGovernor>(),
            sp.GetServices<ILlmRoutePolicyAdvisor>(),
            sp.GetService<ILlmOperationalAlertSink>(),
            sp.GetService<ISystemActivitySignal>(),
            sp.GetRequiredService<ILaneRouteSelector>(),
            sp.GetService<ILaneInventorySnapshotBuilder>(),
            sp.GetService<IModelCatalogProvider>(),
            sp.GetService<ILlmLanePreferenceStore>(),
            sp.GetService<ILaneFrontierGateQuery>()));
        services.TryAddSingleton<ILlmRouter>(sp => sp.GetRequiredService<LlmRouter>());
        return services;
    }

    /// <summary>Registers Model Scout with the host's candidate source; further sources may be added as IModelScoutCandidateSource.</summary>
    public static IServiceCollection AddSydeTorModelScout<TCandidateSource>(this IServiceCollection services)
        where TCandidateSource : class, IModelScoutCandidateSource
    {
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModelScoutCandidateSource, TCandidateSource>());
        services.TryAddSingleton<IModelScout, ModelScout>();
        return services;
    }

    /// <summary>
    /// The native Ollama driver over this machine's Ollama server, with the resource preflight
    /// (unless the host registers its own) and whatever other runtime services (context-window
    /// observations, runtime manager, embedding placement) the host registers. The server
    /// address is read once, here.
    /// </summary>
    private static void AddLocalOllama(IServiceCollection services)
    {
        var servers = AssetBackedLlmProviders.ForLocalServers(OllamaProviderFamily.LocalDaemonName);
        OllamaSetupClient.ConfigureHttpClient(services);
        services.AddOptions<ConcurrencyOptions>();
        services.TryAddSingleton<IOllamaRuntimePreflight, OllamaRuntimePreflight>();
        services.AddSingleton<ILlmProvider>(sp =>
        {
            var provider = new OllamaLlmProvider(
                servers.Providers,
                sp.GetRequiredService<IOptions<ConcurrencyOptions>>(),
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<OllamaLlmProvider>>());
            provider.UseRuntimeServices(
                sp.GetService<IOllamaRuntimePreflight>(),
                sp.GetService<ILlmRouteContextWindowObservations>(),
                sp.GetService<ILocalLlmRuntimeManager>(),
                sp.GetService<IOllamaEmbeddingPlacementResolver>());
            return provider;
        });
    }

    /// <summary>
    /// The Grok and Gemini CLI providers, each with its tool-use adapter, and the Claude Code and
    /// Codex CLI providers, over one process runner (unless the host registers its own) and the
    /// readiness store. Their executables and time limits come from SubscriptionCliProviderOptions.
    /// </summary>
    private static void AddSubscriptionCliProviders(IServiceCollection services)
    {
        services.AddOptions<SubscriptionCliProviderOptions>();
        services.TryAddSingleton<IProviderReadinessStore, InMemoryProviderReadinessStore>();
        services.TryAddSingleton<ISubscriptionCliProcessRunner>(sp => new DefaultSubscriptionCliProcessRunner(
            sp.GetService<IProcessRunDiagnosticSink>(), sp.GetService<IOptions<SubscriptionCliProviderOptions>>()));
        services.AddSingleton<ILlmProvider>(sp =>
        {
            var provider = new GrokCliLlmProvider(sp.GetRequiredService<IOptions<SubscriptionCliProviderOptions>>(),
                sp.GetRequiredService<ISubscriptionCliProcessRunner>(), sp.GetRequiredService<ILogger<GrokCliLlmProvider>>(),
                readinessStore: sp.GetRequiredService<IProviderReadinessStore>());
            provider.ToolUse = new GrokCliToolUseProvider(provider, sp.GetRequiredService<ILogger<GrokCliToolUseProvider>>());
            return provider;
        });
        services.AddSingleton<ILlmProvider>(sp =>
        {
            var provider = new GeminiCliLlmProvider(sp.GetRequiredService<IOptions<SubscriptionCliProviderOptions>>(),
                sp.GetRequiredService<ISubscriptionCliProcessRunner>(), sp.GetRequiredService<ILogger<GeminiCliLlmProvider>>(),
                sp.GetRequiredService<IProviderReadinessStore>());
            provider.ToolUse = new GeminiCliToolUseProvider(provider, sp.GetRequiredService<ILogger<GeminiCliToolUseProvider>>());
            return provider;
        });
        services.AddSingleton<ILlmProvider, ClaudeCodeLlmProvider>();
        services.AddSingleton<ILlmProvider, CodexCliLlmProvider>();
    }

    /// <param name="model">The model a call uses when it names none; routed calls name the user's model.</param>
    private static void AddLocalServer(IServiceCollection services, string kind, string endpoint, string model)
        => services.AddSingleton<ILlmProvider>(sp => ConfiguredCompatibleProvider.Create(
            new ConfiguredModelSource
            {
                Name = kind.ToLowerInvariant(),
                Kind = kind,
                Endpoint = endpoint,
                Model = model,
                RequiresApiKey = false
            },
            sp.GetRequiredService<ILlmApiKeyProvider>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILoggerFactory>()));
}
