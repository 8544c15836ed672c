/*
 * Registers harness learning: the options as a singleton, the host factory as scoped only if no
 * host is already registered, a scoped coordinator, and optionally hosted services for scheduling
 * and for registering the preparation tool.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Learning;

public static class HarnessLearningRegistration
{
    public static IServiceCollection AddHarnessLearning(this IServiceCollection services,
        Func<IServiceProvider, HarnessLearningHost> host, HarnessLearningOptions options,
        bool schedule = true, bool registerTool = true)
    {
        services.AddSingleton(options);
        services.TryAddScoped(host);
        services.AddScoped<HarnessLearningCoordinator>();
        if (schedule) services.AddHostedService<HarnessLearningHostedService>();
        if (registerTool) services.AddHostedService<HarnessPreparationToolRegistration>();
        return services;
    }
}
