/*
 * Registers the choice decision providers and the selector with dependency injection. Both
 * providers are resolved through IChoiceDecisionProvider. On each call they build a fresh provider
 * over a client from the named "SydeTor.Decisions" registration, whose handler does not follow
 * redirects.
 */
using System.Net.Http;
using SydeTor.Abstractions.LlmRouting.Decisions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SydeTor.LlmRouting.Decisions;

public static class DecisionServices
{
    public static IServiceCollection AddSydeTorDecisions(this IServiceCollection services)
    {
        services.AddHttpClient("SydeTor.Decisions").ConfigurePrimaryHttpMessageHandler(
            () => new HttpClientHandler { AllowAutoRedirect = false });
        // TryAddEnumerable keeps repeated registration calls from adding the same implementation
        // twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChoiceDecisionProvider, RegisteredOllamaProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChoiceDecisionProvider, RegisteredSystemOneProvider>());
        services.TryAddSingleton<ModelDecisionSelector>();
        return services;
    }

    private sealed class RegisteredOllamaProvider(IHttpClientFactory factory) : IChoiceDecisionProvider
    {
        public string Name => "ollama";
        public Task<ChoiceDecision> ChooseAsync(DecisionConnection c, ChoiceDecisionRequest r, CancellationToken ct = default)
            => new OllamaDecisionProvider(factory.CreateClient("SydeTor.Decisions")).ChooseAsync(c, r, ct);
    }

    /// <summary>
    /// Credentials are optional; without them, this provider fails any connection that names a
    /// credential.
    /// </summary>
    private sealed class RegisteredSystemOneProvider(
        IHttpClientFactory factory, IDecisionCredentials? credentials = null) : IChoiceDecisionProvider
    {
        public string Name => "system-one";
        public Task<ChoiceDecision> ChooseAsync(DecisionConnection c, ChoiceDecisionRequest r, CancellationToken ct = default)
            => new SystemOneDecisionProvider(
                factory.CreateClient("SydeTor.Decisions"), credentials).ChooseAsync(c, r, ct);
    }
}
