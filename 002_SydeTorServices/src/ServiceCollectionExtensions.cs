using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Services.AgentTools;
using SydeTor.Services.Http;
using SydeTor.Services.Selection;

namespace SydeTor.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the service catalog, one adapter per service kind, and the agent-facing catalog tools.
    /// The host supplies the <see cref="IServiceStore"/> and, when services keep secrets, the
    /// <see cref="ICredentialStore"/>; it may replace the HTTP client, the selector (keyword selection
    /// by default) and the MCP tool invoker.
    /// </summary>
    public static IServiceCollection AddSydeTorServices(this IServiceCollection services, ServiceCatalogToolPolicy? toolPolicy = null)
    {
        services.AddHttpClient();
        services.TryAddSingleton<IServiceHttpClient, DefaultServiceHttpClient>();
        services.TryAddSingleton<IServiceSelector, KeywordServiceSelector>();

        // The built-in adapter is a singleton the host binds its handlers on, so it is also
        // registered under its own type.
        services.TryAddSingleton<BuiltinServiceAdapter>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IServiceKindAdapter, BuiltinServiceAdapter>(sp => sp.GetRequiredService<BuiltinServiceAdapter>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IServiceKindAdapter, HttpServiceAdapter>(sp =>
            new HttpServiceAdapter(sp.GetRequiredService<IServiceHttpClient>(), sp.GetService<ICredentialStore>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IServiceKindAdapter, CSharpServiceAdapter>(sp =>
            new CSharpServiceAdapter(sp.GetRequiredService<IServiceHttpClient>(), sp.GetService<ICredentialStore>(), sp.GetService<IServiceFileWorkspace>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IServiceKindAdapter, LlmServiceAdapter>(sp =>
            new LlmServiceAdapter(sp.GetService<SydeTor.Abstractions.LlmRouting.ILlmRouter>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IServiceKindAdapter, McpServiceAdapter>(sp =>
            new McpServiceAdapter(sp.GetService<IMcpToolInvoker>())));

        // Scoped, so it uses the selector of its scope (a host's selector may be scoped).
        services.TryAddScoped<IServiceCatalog>(sp => new ServiceCatalog(
            sp.GetRequiredService<IServiceStore>(),
            sp.GetServices<IServiceKindAdapter>(),
            sp.GetService<ICredentialStore>(),
            sp.GetService<IServiceSelector>()));

        services.AddSingleton(toolPolicy ?? new ServiceCatalogToolPolicy());
        services.AddHostedService<ServiceCatalogToolRegistrationService>();
        return services;
    }
}

/// <summary>
/// Registers the catalog tools (<see cref="ServiceCatalogTools"/>, <see cref="ServiceRevisionTools"/>)
/// with the agent capability catalog when the host has one. Each tool call runs against the catalog of
/// a scope of its own.
/// </summary>
internal sealed class ServiceCatalogToolRegistrationService(IServiceProvider services, ServiceCatalogToolPolicy policy)
    : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (services.GetService<ICapabilityCatalog>() is not { } capabilities) return Task.CompletedTask;
        var catalog = new ScopedServiceCatalog(services.GetRequiredService<IServiceScopeFactory>());
        foreach (var tool in ServiceCatalogTools.Build(catalog, policy).Concat(ServiceRevisionTools.Build(catalog)))
            capabilities.Register(tool);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Forwards each call to the <see cref="IServiceCatalog"/> of a new scope.</summary>
    private sealed class ScopedServiceCatalog(IServiceScopeFactory scopes) : IServiceCatalog
    {
        private async Task<T> InScope<T>(Func<IServiceCatalog, Task<T>> call)
        {
            await using var scope = scopes.CreateAsyncScope();
            return await call(scope.ServiceProvider.GetRequiredService<IServiceCatalog>()).ConfigureAwait(false);
        }

        public Task InitializeAsync(CancellationToken ct = default) => InScope(async c => { await c.InitializeAsync(ct).ConfigureAwait(false); return true; });
        public Task<ServiceDefinition> AddAsync(ServiceDefinition service, string? secret = null, CancellationToken ct = default) => InScope(c => c.AddAsync(service, secret, ct));
        public Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default) => InScope(c => c.ListAsync(ct));
        public Task<IReadOnlyList<ServiceDefinition>> SearchAsync(string query, ServiceKind? kind = null, int limit = 8, CancellationToken ct = default) => InScope(c => c.SearchAsync(query, kind, limit, ct));
        public Task<ServiceDefinition?> GetAsync(string idOrName, CancellationToken ct = default) => InScope(c => c.GetAsync(idOrName, ct));
        public Task DeleteAsync(string id, CancellationToken ct = default) => InScope(async c => { await c.DeleteAsync(id, ct).ConfigureAwait(false); return true; });
        public Task<ServiceCallResult> CallAsync(string idOrName, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default) => InScope(c => c.CallAsync(idOrName, args, ct));
        public Task<ServiceCallResult> CallAuthorizedSnapshotAsync(ServiceDefinition authorizedSnapshot, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default) => InScope(c => c.CallAuthorizedSnapshotAsync(authorizedSnapshot, args, ct));
    }
}
