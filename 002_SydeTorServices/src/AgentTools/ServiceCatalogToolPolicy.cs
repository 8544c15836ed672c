using System.Text.Json;
using SydeTor.Abstractions;
using SydeTor.Agent;

namespace SydeTor.Services.AgentTools;

/// <summary>
/// Host decisions for the two catalogue tools, supplied at registration so this library needs no auth service or request
/// context dependency.
/// </summary>
public sealed class ServiceCatalogToolPolicy
{
    /// <summary>
    /// Runs before any service effect for the named catalog row. Return an empty string to allow the call; return a
    /// non-empty message to refuse it.
    /// </summary>
    public Func<ServiceDefinition, CancellationToken, ValueTask<string>> AuthorizeCallAsync { get; init; }

    /// <summary>
    /// Decides whether an entry may be added to the catalog. Return an empty string to allow it; return a non-empty
    /// message to refuse it.
    /// </summary>
    public Func<ServiceKind, ServiceSideEffect, IReadOnlyDictionary<string, string>, bool, CancellationToken, ValueTask<string>> AuthorizeAddAsync { get; init; }

    /// <summary>
    /// Each switch decides whether that tool is registered for the agent; both are on unless the
    /// host turns them off.
    /// </summary>
    public bool IncludeCall { get; init; } = true;
    /// <summary>
    /// Adding and calling are gated separately, so a host can offer calls to existing rows without
    /// allowing new ones.
    /// </summary>
    public bool IncludeAdd { get; init; } = true;
}
