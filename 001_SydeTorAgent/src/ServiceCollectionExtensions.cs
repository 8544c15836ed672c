/*
 * Registers the agent runtime's services in a dependency-injection container, one extension method
 * per feature area: the core agent, durable sessions, continual objectives, model-scout chat
 * tools, coding tasks and working culture. Nearly every registration uses a TryAdd form, so a
 * service the host registered earlier wins and these defaults only fill gaps. For that reason a
 * host replaces a default by registering it before calling these methods. Calling a method twice
 * adds nothing new.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.CodingTasks;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Interactions;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Agent.InstructionChat;
using SydeTor.Skills.Abstractions;

namespace SydeTor.Agent;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSydeTorAgent(this IServiceCollection services)
    {
        services.TryAddSingleton<ConversationChangeFeed>();
        services.TryAddSingleton<AgentConversationExecutionGate>();
        services.TryAddSingleton<ICapabilityCatalog, InMemoryCapabilityCatalog>();
        services.TryAddSingleton<IAgentSessionStore, InMemoryAgentSessionStore>();
        // The core agent includes the durable-session registrations, so a host that also calls
        // AddDurableAgentSessions directly gets no duplicates.
        AddDurableAgentSessions(services);
        services.TryAddSingleton<IAgentTurnSteeringCoordinator, AgentTurnSteeringCoordinator>();
        // Resolves the steering service through the coordinator registration, so both interfaces
        // share one singleton instance. This only compiles because the coordinator type is
        // assignable to IAgentTurnSteeringService.
        services.TryAddSingleton<IAgentTurnSteeringService>(sp =>
            sp.GetRequiredService<IAgentTurnSteeringCoordinator>());
        services.TryAddSingleton<IInteractionRequestStore, InMemoryInteractionRequestStore>();
        // The store comes from the container, so a host-registered IInteractionRequestStore
        // replaces the in-memory one here. The literal "default" is passed as the second
        // constructor argument.
        services.TryAddSingleton<IInteractionRequestService>(sp => new InteractionRequestService(
            sp.GetRequiredService<IInteractionRequestStore>(),
            "default"));
        services.TryAddScoped<IWorkingContextCompactor, SemanticWorkingContextCompactor>();
        services.TryAddSingleton<IContextInjectorRegistry, ContextInjectorRegistry>();
        services.TryAddSingleton<IAgentToolRouter, NoopAgentToolRouter>();
        services.TryAddSingleton<IPermissionBroker, PermissionBroker>();
        // TryAddEnumerable lets other consent policies sit alongside this one and skips only an
        // identical service/implementation pair.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<
            IPermissionConsentPolicy,
            MissionPermissionConsentPolicy>());
        services.TryAddSingleton<ICurrentViewContext, CurrentViewContext>();
        services.TryAddSingleton<ICurrentTurnContextAccessor, AsyncLocalCurrentTurnContextAccessor>();
        services.TryAddScoped<IAgentTurnRunner, AgentTurnRunner>();
        services.TryAddScoped<IAgentInstructionAmendmentService, AgentInstructionAmendmentService>();
        return services;
    }

    public static IServiceCollection AddDurableAgentSessions(this IServiceCollection services)
    {
        services.TryAddSingleton<IAgentThreadEventStore, InMemoryAgentThreadEventStore>();
        services.TryAddScoped<IToolUseAgentEngine, ToolUseAgentEngine>();
        services.TryAddSingleton<ITurnEventMapper, TurnEventMapper>();
        services.TryAddScoped<IDurableAgentSessionRunner, DurableAgentSessionRunner>();
        return services;
    }

    /// <summary>
    /// Same as the overload below with registerDefaultProcessor set to true.
    /// </summary>
    public static IServiceCollection AddSydeTorContinualAgent(
        this IServiceCollection services,
        Action<ContinualObjectiveOptions>? configure = null) =>
        services.AddSydeTorContinualAgent(registerDefaultProcessor: true, configure);

    public static IServiceCollection AddSydeTorContinualAgent(
        this IServiceCollection services,
        bool registerDefaultProcessor,
        Action<ContinualObjectiveOptions>? configure = null)
    {
        // The options are built and validated now, at registration time, so an invalid configure
        // callback fails during startup wiring rather than on first use.
        var options = new ContinualObjectiveOptions();
        configure?.Invoke(options);
        options.Validate();

        // If an options instance is already registered, this one is dropped, and the configure
        // callback above has no effect on the container.
        services.TryAddSingleton(options);
        // Defaults to the system clock, and a host or test can register its own TimeProvider
        // first.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.TryAddSingleton<ContinualObjectiveStateMachine>();
        services.TryAddScoped<IContinualObjectiveAcceptanceService, ContinualObjectiveAcceptanceService>();
        services.TryAddScoped<IContinualObjectiveExecutorRegistry, ContinualObjectiveExecutorRegistry>();
        // When this is false, no IContinualObjectiveProcessor is registered here and one must come
        // from elsewhere.
        if (registerDefaultProcessor)
        {
            services.TryAddScoped<IContinualObjectiveProcessor, ContinualObjectiveProcessor>();
        }
        services.TryAddSingleton<IContinualObjectiveActivitySink, NullContinualObjectiveActivitySink>();
        services.TryAddSingleton<IContinualObjectiveTextSanitizer,
            CredentialScrubbingContinualObjectiveTextSanitizer>();
        services.TryAddSingleton<IContinualObjectiveContinuationPromptBuilder,
            ContinualObjectiveContinuationPromptBuilder>();
        services.TryAddSingleton<IContinualObjectiveExecutionControl,
            ContinualObjectiveExecutionControl>();
        return services;
    }

    public static IServiceCollection AddModelScoutChatTools(
        this IServiceCollection services)
    {
        // A host may register a real control before calling us.
        services.TryAddSingleton<IModelScoutHostControl, UnavailableModelScoutHostControl>();
        // Adds a background service that the host starts with the application.
        services.AddHostedService<ModelScoutChatToolRegistrationService>();
        return services;
    }

    public static IServiceCollection AddSydeTorCodingTasks(
        this IServiceCollection services,
        Action<SydeTor.Abstractions.CodingTasks.CodingTaskOptions>? configure = null)
    {
        // Registers the options infrastructure even when configure is null, so CodingTaskOptions
        // still resolves, with default values.
        services.AddOptions<SydeTor.Abstractions.CodingTasks.CodingTaskOptions>();
        if (configure is not null)
        {
            // Each call appends another configure action. Repeated calls run in registration
            // order, and later actions can overwrite earlier values.
            services.Configure(configure);
        }
        services.TryAddSingleton<ICodingTaskProcessRunner, DefaultCodingTaskProcessRunner>();
        services.TryAddSingleton<ICodingTaskCliLocator, SubscriptionCliCodingTaskCliLocator>();
        services.TryAddSingleton<SydeTor.Abstractions.CodingTasks.ICodingTaskService,
            CodingTaskService>();
        return services;
    }

    /// <summary>
    /// Registers the working-culture ambient-context block: the agent is told where its
    /// workspace's home country is and must read dates/numbers/money/time in THAT locale. The
    /// store defaults to <see cref="SydeTor.Agent.Culture.NullAgentCultureStore"/>; the host
    /// overrides it with its profile store.
    /// </summary>
    public static IServiceCollection AddAgentWorkingCulture(
        this IServiceCollection services)
    {
        services.TryAddSingleton<SydeTor.Agent.Culture.IAgentCultureStore,
            SydeTor.Agent.Culture.NullAgentCultureStore>();
        // Adds the culture injector as one of possibly several IContextInjector services. A
        // repeated call does not add it twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContextInjector,
            SydeTor.Agent.Culture.WorkingCultureContextInjector>());
        return services;
    }
}
