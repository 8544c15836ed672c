/*
 * Registers the skill services in the DI container and the hosted services that fill the shared
 * ISkillRegistry when the host starts. AddSydeTorSkills and AddFileBasedSkills each create one
 * options object, or reuse the one already registered, and apply the caller's callback to it in
 * place. They then add default singletons that an earlier registration can override.
 * AddAgentSkills chains both with a fixed directory layout. At startup SkillDiscoveryHostedService
 * registers DI-supplied skills and scans assemblies, while FileBasedSkillDiscoveryService
 * registers skills from the loader; both write into the same registry.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Core;
using SydeTor.Skills.FileSkills;
using SydeTor.Skills.Models;
using SydeTor.Skills.Security;
using SydeTor.Skills.Services;
using System.Reflection;

namespace SydeTor.Skills;

/// <summary>
/// Extension methods for registering Skills in DI container
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Add SydeTor Skills services
    /// </summary>
    public static IServiceCollection AddSydeTorSkills(
        this IServiceCollection services,
        Action<SkillRegistryConfiguration>? configureOptions = null)
    {
        // Repeat calls reuse this same instance, so a second configureOptions callback adds to the
        // earlier settings instead of starting from defaults.
        var existing = GetOrAddSingletonInstance(services, () => new SkillRegistryConfiguration());
        if (configureOptions is not null)
            configureOptions(existing);

        // TryAddSingleton leaves any earlier registration of the interface in place, so callers
        // can replace a default by registering first, and repeat calls add nothing.
        services.TryAddSingleton<ISkillSecurityPolicy, SkillSecurityPolicy>();
        services.TryAddSingleton<IPermissionGrantStore, InMemoryPermissionGrantStore>();
        services.TryAddSingleton<ISkillPermissionConsentService, SkillPermissionConsentService>();
        services.TryAddSingleton<ISkillRegistry, SkillRegistry>();
        services.TryAddSingleton<ISkillExecutor, SkillExecutor>();

        // AutoDiscoverSkills is read only after the callback has run. The HasHostedService check
        // stops repeated calls from adding a second discovery service.
        if (existing.AutoDiscoverSkills && !HasHostedService<SkillDiscoveryHostedService>(services))
            services.AddHostedService<SkillDiscoveryHostedService>();

        return services;
    }

    private static T GetOrAddSingletonInstance<T>(
        IServiceCollection services,
        Func<T> factory) where T : class
    {
        // Only instance registrations match; a type or factory registration of T has a null
        // ImplementationInstance, so in that case a fresh instance is created and added.
        // LastOrDefault picks the most recently added instance.
        var existing = services.LastOrDefault(d =>
            d.ServiceType == typeof(T) && d.ImplementationInstance is T)
            ?.ImplementationInstance as T;
        if (existing is not null) return existing;

        var instance = factory();
        // Registering the object itself means the hosted services and other consumers receive
        // exactly the instance the callbacks mutated.
        services.AddSingleton<T>(instance);
        return instance;
    }

    private static bool HasHostedService<THosted>(IServiceCollection services)
    {
        // Matches only registrations that carry an implementation type, such as those made by
        // AddHostedService<T>; a factory-registered hosted service of the same class is not
        // detected.
        return services.Any(d =>
            d.ServiceType == typeof(IHostedService) &&
            d.ImplementationType == typeof(THosted));
    }

    /// <summary>
    /// Add a skill to the registry
    /// </summary>
    public static IServiceCollection AddSkill<TSkill>(this IServiceCollection services)
        where TSkill : class, ISkill
    {
        // AddSingleton rather than TryAdd, so every call appends another ISkill and all of them
        // reach SkillDiscoveryHostedService through IEnumerable<ISkill>.
        services.AddSingleton<ISkill, TSkill>();
        return services;
    }

    /// <summary>
    /// Add a skill instance
    /// </summary>
    public static IServiceCollection AddSkill(this IServiceCollection services, ISkill skill)
    {
        services.AddSingleton(skill);
        return services;
    }

    /// <summary>
    /// Add a skill factory
    /// </summary>
    public static IServiceCollection AddSkill(
        this IServiceCollection services,
        Func<IServiceProvider, ISkill> factory)
    {
        // With a singleton lifetime the factory runs at most once per provider, on first
        // resolution, and that result is shared.
        services.AddSingleton(factory);
        return services;
    }

    public static IServiceCollection AddFileBasedSkills(
        this IServiceCollection services,
        Action<SkillDirectoryOptions>? configureOptions = null)
    {
        // Same reuse rule as the registry configuration: repeated calls mutate one
        // SkillDirectoryOptions instance.
        var existing = GetOrAddSingletonInstance(services, () => new SkillDirectoryOptions());
        if (configureOptions is not null)
            configureOptions(existing);

        services.TryAddSingleton<ISkillLoader, SkillDirectoryLoader>();
        services.TryAddSingleton<ISkillInstructionProvider, SkillInstructionProvider>();

        // Unlike the registry's hosted service, file-based discovery is added whenever this method
        // runs and is not gated by any option.
        if (!HasHostedService<FileBasedSkillDiscoveryService>(services))
            services.AddHostedService<FileBasedSkillDiscoveryService>();

        return services;
    }

    public static IServiceCollection AddFileBasedSkills(
        this IServiceCollection services,
        params string[] skillDirectories)
    {
        // Because the options instance is reused, directories accumulate. For example,
        // AddFileBasedSkills("a") followed by AddFileBasedSkills("b") leaves ["a", "b"].
        return services.AddFileBasedSkills(options =>
            options.SkillDirectories.AddRange(skillDirectories));
    }

    public static IServiceCollection AddAgentSkills(
        this IServiceCollection services,
        string builtInSkillsDirectory,
        string? userSkillsRoot = null,
        Action<SkillRegistryConfiguration>? configureRegistry = null)
    {
        // Hosted services start in registration order, so assembly discovery, when enabled here,
        // runs before file-based discovery.
        services.AddSydeTorSkills(configureRegistry);
        services.AddFileBasedSkills(options =>
        {
            options.AddDirectory(builtInSkillsDirectory, SkillSource.BuiltIn);
            // A null, empty or whitespace root yields only the built-in directory. A root of
            // "/data/skills" adds /data/skills/suggested, /data/skills/imported and
            // /data/skills/authored.
            if (string.IsNullOrWhiteSpace(userSkillsRoot)) return;
            options.AddDirectory(Path.Combine(userSkillsRoot, "suggested"), SkillSource.Suggested);
            options.AddDirectory(Path.Combine(userSkillsRoot, "imported"), SkillSource.Imported);
            options.AddDirectory(Path.Combine(userSkillsRoot, "authored"), SkillSource.Authored);
        });
        return services;
    }
}

/// <summary>
/// Hosted service for skill discovery at startup
/// </summary>
internal class SkillDiscoveryHostedService : IHostedService, IRuntimeCapabilityRegistration
{
    private readonly ISkillRegistry _registry;
    /// <summary>
    /// Every ISkill registered through the AddSkill overloads.
    /// </summary>
    private readonly IEnumerable<ISkill> _skills;
    private readonly SkillRegistryConfiguration _configuration;
    private readonly ILogger<SkillDiscoveryHostedService> _logger;

    public SkillDiscoveryHostedService(
        ISkillRegistry registry,
        IEnumerable<ISkill> skills,
        SkillRegistryConfiguration configuration,
        ILogger<SkillDiscoveryHostedService> logger)
    {
        _registry = registry;
        _skills = skills;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting skill discovery...");

        // Register manually added skills
        foreach (var skill in _skills)
        {
            // Each registration has its own try, so one failing skill is logged and the remaining
            // skills are still registered.
            try
            {
                await _registry.RegisterAsync(skill, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register skill {SkillId}", skill.SkillId);
            }
        }

        // Discover skills from configured assemblies
        if (_configuration.AssembliesToScan.Count > 0)
        {
            // Select is deferred, so Assembly.Load runs, and its warnings are logged, only when
            // DiscoverSkillsAsync enumerates the sequence. An enumeration repeated later would
            // load each name again. Any load error becomes null and is filtered out.
            var assemblies = _configuration.AssembliesToScan
                .Select(name =>
                {
                    try
                    {
                        return Assembly.Load(name);
                    }
                    catch
                    {
                        _logger.LogWarning("Could not load assembly {Assembly}", name);
                        return null;
                    }
                })
                .Where(a => a is not null)
                .Cast<Assembly>();

            await _registry.DiscoverSkillsAsync(assemblies, cancellationToken);
        }
        else
        {
            await _registry.DiscoverSkillsAsync(null, cancellationToken);
        }

        // The count covers everything in the registry at this moment, not only the skills
        // registered by this method.
        _logger.LogInformation("Skill discovery complete. {Count} skills registered.",
            _registry.GetAllSkills().Count);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// Loads skills through ISkillLoader once at host start and registers each one. Failures are logged
/// and never thrown, so a broken skill directory does not stop the host from starting.
/// </summary>
internal class FileBasedSkillDiscoveryService : IHostedService, IRuntimeCapabilityRegistration
{
    private readonly ISkillLoader _loader;
    private readonly ISkillRegistry _registry;
    private readonly ILogger<FileBasedSkillDiscoveryService> _logger;

    public FileBasedSkillDiscoveryService(
        ISkillLoader loader,
        ISkillRegistry registry,
        ILogger<FileBasedSkillDiscoveryService> logger)
    {
        _loader = loader;
        _registry = registry;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting file-based skill discovery...");

        try
        {
            // A failure of the loader itself is caught by the outer handler, and in that case no
            // file-based skills are registered.
            var skills = await _loader.LoadSkillsAsync(cancellationToken);

            foreach (var skill in skills)
            {
                try
                {
                    await _registry.RegisterAsync(skill, cancellationToken);
                    _logger.LogInformation(
                        "Registered file-based skill: {SkillId} ({Name}) [{Category}]",
                        skill.SkillId, skill.Name, skill.Category);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to register file-based skill {SkillId}", skill.SkillId);
                }
            }

            _logger.LogInformation(
                "File-based skill discovery complete. {Count} skills loaded.",
                skills.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File-based skill discovery failed");
        }
    }

    /// <summary>
    /// Nothing is held open, so stopping has no work to do.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
