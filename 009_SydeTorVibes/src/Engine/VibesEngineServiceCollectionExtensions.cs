using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Vibes.Abstractions;

namespace SydeTor.Vibes;

/// <summary>Settings of the Vibes engine.</summary>
public sealed class VibesEngineOptions
{
    /// <summary>The SQLite file that holds every app definition, record, history row and notification.</summary>
    public string DatabasePath { get; set; } = "vibes.db";
}

/// <summary>Registers the Vibes engine: the SQLite <see cref="IVibeStore"/> and the <see cref="IVibeService"/> on it.</summary>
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
        return services;
    }
}
