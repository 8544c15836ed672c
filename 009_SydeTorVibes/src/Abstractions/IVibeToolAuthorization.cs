using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Services;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Authorizes an agent's tool invocations and service access.
/// </summary>
public interface IVibeToolAuthorization
{
    /// <summary>Resolves a decision for a tool invocation.</summary>
    Task<ToolDelegationDecision> AuthorizeAsync(
        string appId, string agentId, ToolDescriptor tool, object? input, CancellationToken ct);

    /// <summary>Resolves the response for an access to a restricted service.</summary>
    Task<string> AuthorizeRestrictedServiceAsync(
        string appId, string agentId, ServiceDefinition service, CancellationToken ct);

    /// <summary>Resolves the response for an access to a catalog service.</summary>
    Task<string> AuthorizeCatalogServiceAsync(
        string appId, string agentId, ServiceDefinition service, CancellationToken ct);
}
