/*
 * Registers the decision services with dependency injection: a named HTTP client that does not
 * follow redirects, two choice providers and the selector as a singleton. Each provider adapter
 * exposes the name the selector matches against a connection's provider, and builds a fresh
 * concrete provider for every call using a client from the factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;

namespace SydeTor.LlmRouting.Decisions;

public static class DecisionServices
{
    public static IServiceCollection AddSydeTorDecisions(this IServiceCollection services)
    {
        services.AddHttpClient("SydeTor.Decisions")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        // TryAddEnumerable skips an implementation already registered, so calling this twice adds
        // no duplicate provider, which would make the selector's SingleOrDefault lookup throw.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChoiceDecisionProvider, RegisteredOllamaProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IChoiceDecisionProvider, RegisteredSystemOneProvider>());
        services.TryAddSingleton<ModelDecisionSelector>();
        return services;
    }

    /// <summary>
    /// The runtime manager is optional; when none is registered, null is passed to the Ollama
    /// provider.
    /// </summary>
    private sealed class RegisteredOllamaProvider(
        IHttpClientFactory factory,
        ILocalLlmRuntimeManager? runtime = null) : IChoiceDecisionProvider
    {
        public string Name => "ollama";
        public Task<ChoiceDecision> ChooseAsync(
            DecisionConnection connection,
            ChoiceDecisionRequest request,
            CancellationToken ct = default)
            => new OllamaDecisionProvider(factory.CreateClient("SydeTor.Decisions"), runtime)
                .ChooseAsync(connection, request, ct);
    }

    private sealed class RegisteredSystemOneProvider(
        IHttpClientFactory factory,
        IDecisionCredentials? credentials = null) : IChoiceDecisionProvider
    {
        public string Name => "system-one";
        public Task<ChoiceDecision> ChooseAsync(
            DecisionConnection connection,
            ChoiceDecisionRequest request,
            CancellationToken ct = default)
            => new SystemOneDecisionProvider(factory.CreateClient("SydeTor.Decisions"), credentials, null)
                .ChooseAsync(connection, request, ct);
    }
}
