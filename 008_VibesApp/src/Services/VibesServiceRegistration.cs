/*
 * Builds the app's dependency-injection graph in one extension method that receives the data
 * paths. Most stores are file- or SQLite-backed and take their locations from the VibesDataPaths
 * singleton. The troubleshooter, service embedder and service selector are scoped, and everything
 * else registered here directly is a singleton. LLM routing is configured before chat, model
 * scout, the engine, services and skills, and the same collection is returned for chaining.
 * VibesUiState is a small singleton that carries the apps-changed event.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent;
using SydeTor.LlmRouting;
using SydeTor.Chat;
using SydeTor.Vibes;
using SydeTor.Vibes.Abstractions;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Skills;
using SydeTor.Services.Selection;
using SydeTor.Services.Sqlite;
using Vibes.App.Services.Llm;
using Vibes.App.Services.Updates;

namespace Vibes.App.Services;

public static class VibesServiceRegistration
{
    public static IServiceCollection AddVibesAppCore(this IServiceCollection services, VibesDataPaths paths)
    {
        // Registering the paths instance lets the later factory lambdas resolve it with
        // GetRequiredService.
        services.AddSingleton(paths);
        services.AddSingleton<VibesUiState>();
        services.AddHttpClient();
        // Typed client for the update service, whose requests time out after 10 seconds.
        services.AddHttpClient<VibesUpdateService>(client => client.Timeout = TimeSpan.FromSeconds(10));
        services.AddSingleton<SydeTor.Vibes.Sharing.VibeImportStagingService>();
        services.AddSingleton<VibesCatalogService>();
        services.AddSingleton<IInstalledAppCatalog, InstalledAppCatalog>();
        services.AddSingleton<ICalendarWeatherProvider, CalendarWeatherProvider>();
        // Scoped, so each scope gets its own instance. VibesHostServiceBootstrap captures
        // whichever instance it is given inside the diagnostics handler closure.
        services.AddScoped<ISystemTroubleshooterService, SystemTroubleshooterService>();
        services.AddSingleton<IVisionDescriptionService, RouterVisionDescriptionService>();
        services.AddSingleton<IVibeWebFetcher, HttpClientVibeWebFetcher>();
        services.AddSingleton<IVibeFileStore, LocalDiskVibeFileStore>();

        services.AddSingleton<ILlmRoutingAuditStore>(sp => new JsonLlmRoutingAuditStore(sp.GetRequiredService<VibesDataPaths>()));
        services.AddSingleton<IRoutingPolicyStore>(sp => new JsonRoutingPolicyStore(sp.GetRequiredService<VibesDataPaths>()));

        services.AddSydeTorLlmRouting(o =>
        {
            o.UseSettingsProvider(
                static sp => new JsonLlmSettingsProvider(sp.GetRequiredService<VibesDataPaths>()),
                Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton);
            o.UseUsageTracker(
                static sp => new JsonLlmUsageTracker(sp.GetRequiredService<VibesDataPaths>()),
                Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton);
            o.UseApiKeyProvider<SettingsApiKeyProvider>();
            o.UseCapabilitiesService<VibesLlmCapabilitiesService>(Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton);
            o.UseCostService<VibesLlmCostService>(Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton);
            o.CloudProviders = LlmCloudProviders.Default;
            o.Ollama = OllamaRegistration.Local;
            o.IncludeLMStudio = true;
            o.IncludeSubscriptionCliProviders = true;
            o.IncludeDynamicRoutingAdvisors = true;
            o.IncludeToolUseProviders = true;
        });
        services.AddSydeTorChat();
        services.AddSydeTorModelScout<VibesModelScoutCandidateSource>();
        // TryAdd registers the in-memory catalog only when no ICapabilityCatalog has been
        // registered by an earlier call.
        services.TryAddSingleton<SydeTor.Agent.Abstractions.ICapabilityCatalog, SydeTor.Agent.Catalog.InMemoryCapabilityCatalog>();
        services.AddModelScoutChatTools();

        // The engine's database path comes straight from the paths argument rather than from the
        // container.
        services.AddVibesEngine(o => o.DatabasePath = paths.DatabasePath);

        services.AddSingleton<IVibeCrmConnection, VibesCrmConnection>();

        // The store is constructed immediately at registration time, pointed at the services
        // database rather than the engine's database.
        services.AddSingleton<IServiceStore>(new SqliteServiceStore(new SqliteServiceStoreOptions
        {
            DatabasePath = paths.ServicesDbPath
        }));
        services.AddSingleton<ICredentialStore>(sp => new JsonCredentialStore(sp.GetRequiredService<VibesDataPaths>()));
        services.AddSingleton<SydeTor.Services.Abstractions.IServiceHttpClient, HttpClientServiceClient>();
        services.AddSingleton<SydeTor.Mcp.Abstractions.IMcpConnectorManager, SydeTor.Mcp.Core.McpConnectorManager>();
        services.AddSingleton<SydeTor.Services.Adapters.IMcpToolInvoker, McpToolInvoker>();
        services.AddSydeTorServices();

        services.AddScoped<IServiceEmbedder, RouterServiceEmbedder>();
        // Must be scoped or shorter-lived because it depends on the scoped embedder. The keyword
        // selector is passed in as the second argument.
        services.AddScoped<SydeTor.Services.Abstractions.IServiceSelector>(sp =>
            new EmbeddingServiceSelector(
                sp.GetRequiredService<IServiceEmbedder>(),
                new KeywordServiceSelector()));

        // Auto-discovery is off, so only the built-in and user skill locations passed here are
        // given to the skill system.
        services.AddAgentSkills(
            paths.BuiltInSkillsDirectory,
            paths.UserSkillsRoot,
            config => config.AutoDiscoverSkills = false);

        return services;
    }
}

/// <summary>
/// Holds no state beyond its subscribers. NotifyAppsChanged runs every handler synchronously on the
/// caller's thread and does nothing when there are none.
/// </summary>
public sealed class VibesUiState
{
    /// <summary>
    /// Because the owner is a singleton, each subscriber stays reachable until it unsubscribes.
    /// </summary>
    public event Action? AppsChanged;

    public void NotifyAppsChanged() => AppsChanged?.Invoke();
}
