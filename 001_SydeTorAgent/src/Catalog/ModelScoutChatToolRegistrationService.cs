/*
 * Hosted startup service that first checks that the scout-related services can be resolved. It
 * then registers each tool descriptor from ModelScoutChatTools.Create in the capability catalog.
 * StartAsync does all its work synchronously and returns a completed task, and StopAsync does
 * nothing.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Tools;

namespace SydeTor.Agent.Catalog;


// Core Model Scout chat/control tools registration.
internal sealed class ModelScoutChatToolRegistrationService(
    ICapabilityCatalog catalog,
    IServiceProvider services)
    : IHostedService, IRuntimeCapabilityRegistration
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Resolving inside a scope keeps scoped registrations off the root provider, and disposing
        // the scope releases them right away.
        using (var startupScope = services.CreateScope())
        {
            // Each GetRequiredService throws if its service is unregistered, so a missing
            // dependency stops startup before any tool is registered.
            startupScope.ServiceProvider.GetRequiredService<ILlmRoutingAuditStore>();
            startupScope.ServiceProvider.GetRequiredService<IRoutingPolicyStore>();
            startupScope.ServiceProvider.GetRequiredService<ILlmSettingsProvider>();
            startupScope.ServiceProvider.GetRequiredService<IModelScout>();
            startupScope.ServiceProvider.GetRequiredService<ILlmProviderRegistry>();
            startupScope.ServiceProvider.GetRequiredService<IModelScoutHostControl>();
        }
        // Passes the root provider, not the scope's provider, which is already disposed at this
        // point.
        foreach (var descriptor in ModelScoutChatTools.Create(services))
            catalog.Register(descriptor);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
