using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SydeTor.Chat;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the chat model picker. The router, provider registry and settings it uses come
    /// from the LLM routing registration.
    /// </summary>
    public static IServiceCollection AddSydeTorChat(this IServiceCollection services)
    {
        services.TryAddSingleton<IChatModelPickerService, ChatModelPickerService>();
        return services;
    }
}
