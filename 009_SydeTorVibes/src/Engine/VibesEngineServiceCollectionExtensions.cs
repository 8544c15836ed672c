using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.InstructionChat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Builder;

namespace SydeTor.Vibes;

/// <summary>Settings of the Vibes engine.</summary>
public sealed class VibesEngineOptions
{
    /// <summary>The SQLite file that holds every app definition, record, history row and notification.</summary>
    public string DatabasePath { get; set; } = "vibes.db";
}

/// <summary>Registers the Vibes engine: the SQLite <see cref="IVibeStore"/>, the <see cref="IVibeService"/> on it, and the assistant's jobs.</summary>
public static class VibesEngineServiceCollectionExtensions
{
    /// <summary>
    /// Adds one shared store over <see cref="VibesEngineOptions.DatabasePath"/> and the service that pages call.
    /// Services registered earlier win, so a host can hand in its own store.
    /// </summary>
    public static IServiceCollection AddVibesEngine(this IServiceCollection services, Action<VibesEngineOptions>? configure = null)
    {
        var options = new VibesEngineOptions();
        configure?.Invoke(options);
        services.TryAddSingleton(options);
        services.TryAddSingleton<IVibeStore>(sp => new SqliteVibeStore(sp.GetRequiredService<VibesEngineOptions>()));
        services.TryAddSingleton<IVibeService, VibeService>();
        // The assistant's jobs; each reaches the model through the host's ILlmRouter and works without one as far as it can.
        services.TryAddSingleton<VibeAssistantAppBuilder>();
        services.TryAddSingleton<IVibeFormCommandInterpreter, VibeFormCommandInterpreter>();
        services.TryAddSingleton<IVibeDataChatService, VibeDataChatService>();
        services.TryAddSingleton<IVibeAppConsult, VibeAppConsult>();
        services.TryAddScoped<IVibeAssistantChatService, VibeAssistantChatService>();
        services.TryAddScoped<IVibeAgentRunner, VibeAgentRunner>();
        services.TryAddScoped<IVibeAgentInstructionChat>(sp => new VibeAgentInstructionChat(
            sp.GetRequiredService<IVibeStore>(),
            sp.GetService<IAgentInstructionAmendmentService>()
                ?? (sp.GetService<ILlmRouter>() is { } router ? new AgentInstructionAmendmentService(router) : null)));
        return services;
    }
}
