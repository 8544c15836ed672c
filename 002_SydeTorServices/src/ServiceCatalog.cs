using SydeTor.Services.Abstractions;
using SydeTor.Services.Selection;

namespace SydeTor.Services;

/// <summary>
/// The catalog over an <see cref="IServiceStore"/>: it registers services (their secret goes to the
/// credential store, the service keeps only its reference), narrows them to a request through the
/// <see cref="IServiceSelector"/>, and calls a service through the adapter of its kind.
/// </summary>
public sealed class ServiceCatalog(
    IServiceStore store,
    IEnumerable<IServiceKindAdapter> adapters,
    ICredentialStore? credentials = null,
    IServiceSelector? selector = null) : IServiceCatalog
{
    private readonly IServiceSelector _selector = selector ?? new KeywordServiceSelector();

    public Task InitializeAsync(CancellationToken ct = default) => store.InitializeAsync(ct);

    /// <summary>
    /// Saves the service, replacing the stored one with the same id. A different service with the same
    /// name is refused. A secret is stored under the service's credential reference (its name when it
    /// has none).
    /// </summary>
    public async Task<ServiceDefinition> AddAsync(ServiceDefinition service, string? secret = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        if (string.IsNullOrWhiteSpace(service.Name))
            throw new ArgumentException("A service needs a name.");
        service.Name = service.Name.Trim();
        var sameName = await store.GetByNameAsync(service.Name, ct).ConfigureAwait(false);
        if (sameName is not null && !string.Equals(sameName.Id, service.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"A service named '{service.Name}' already exists.");
        if (!string.IsNullOrEmpty(secret))
        {
            if (credentials is null)
                throw new InvalidOperationException("No credential store is available in this host.");
            service.CredentialRef ??= service.Name;
            await credentials.SetAsync(service.CredentialRef, secret, ct).ConfigureAwait(false);
        }
        await store.SaveAsync(service, ct).ConfigureAwait(false);
        return service;
    }

    public Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);

    public async Task<IReadOnlyList<ServiceDefinition>> SearchAsync(string query, ServiceKind? kind = null, int limit = 8, CancellationToken ct = default)
    {
        var all = await store.ListAsync(ct).ConfigureAwait(false);
        return await _selector.SelectAsync(query ?? string.Empty, all, kind, limit, ct).ConfigureAwait(false);
    }

    public async Task<ServiceDefinition?> GetAsync(string idOrName, CancellationToken ct = default) =>
        await store.GetAsync(idOrName, ct).ConfigureAwait(false)
        ?? await store.GetByNameAsync(idOrName, ct).ConfigureAwait(false);

    public Task DeleteAsync(string id, CancellationToken ct = default) => store.DeleteAsync(id, ct);

    public async Task<ServiceCallResult> CallAsync(string idOrName, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        var service = await GetAsync(idOrName, ct).ConfigureAwait(false);
        if (service is null) return ServiceCallResult.Fail($"Service '{idOrName}' was not found.");
        if (!service.Enabled) return ServiceCallResult.Fail($"Service '{service.Name}' is disabled.");
        return await CallAuthorizedSnapshotAsync(service, args, ct).ConfigureAwait(false);
    }

    /// <summary>Dispatches to the adapter of the service's kind; an adapter's exception becomes a failed result.</summary>
    public async Task<ServiceCallResult> CallAuthorizedSnapshotAsync(ServiceDefinition authorizedSnapshot, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        var adapter = adapters.FirstOrDefault(a => a.Kind == authorizedSnapshot.Kind);
        if (adapter is null)
            return ServiceCallResult.Fail($"No adapter for {authorizedSnapshot.Kind} services is available in this host.");
        try
        {
            return await adapter.InvokeAsync(authorizedSnapshot, args ?? new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ServiceCallResult.Fail(ex.Message);
        }
    }
}
