/*
 * Wires the skill system into dependency injection and fills the registry when the host starts.
 * AddSydeTorSkills registers the shared registry, executor and permission services, and
 * AddFileBasedSkills adds directory loading; AddAgentSkills calls both in that order. Skills added
 * through AddSkill are registered as ISkill, so the discovery hosted service receives them as one
 * collection. It registers each of them, then runs assembly discovery. The file-based hosted
 * service then loads skills from the configured directories into the same registry.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Core;
using SydeTor.Skills.FileSkills;
using SydeTor.Skills.Models;
using SydeTor.Skills.Services;

namespace SydeTor.Skills;

/// <summary>
/// Extension methods for registering skills with dependency injection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds skill registry and execution services to the service collection.
    /// </summary>
    public static IServiceCollection AddSydeTorSkills(
        this IServiceCollection services,
        Action<SkillRegistryConfiguration>? configureOptions = null)
    {
        // The callback runs right away, so AutoDiscoverSkills is read here at registration time;
        // changing the instance later cannot add or remove the hosted service.
        var config = new SkillRegistryConfiguration();
        configureOptions?.Invoke(config);

        services.AddSingleton(config);
        services.AddSingleton<ISkillSecurityPolicy, Security.SkillSecurityPolicy>();
        // TryAdd keeps any permission grant store registered before this call, so a host can
        // replace the in-memory store by registering its own first.
        services.TryAddSingleton<IPermissionGrantStore, InMemoryPermissionGrantStore>();
        services.AddSingleton<ISkillPermissionConsentService, SkillPermissionConsentService>();
        services.AddSingleton<ISkillRegistry, SkillRegistry>();
        services.AddSingleton<ISkillExecutor, SkillExecutor>();

        // Register auto-discovery as a hosted service
        if (config.AutoDiscoverSkills)
        {
            services.AddHostedService<SkillDiscoveryHostedService>();
        }

        return services;
    }

    /// <summary>
    /// Adds a code-based skill implementation.
    /// </summary>
    public static IServiceCollection AddSkill<TSkill>(
        this IServiceCollection services)
        where TSkill : class, ISkill
    {
        // Every AddSkill overload registers under ISkill, which is how the skill reaches the
        // IEnumerable<ISkill> that SkillDiscoveryHostedService registers at startup.
        services.AddSingleton<ISkill, TSkill>();
        return services;
    }

    /// <summary>
    /// Adds a skill instance.
    /// </summary>
    public static IServiceCollection AddSkill(
        this IServiceCollection services,
        ISkill skill)
    {
        services.AddSingleton(skill);
        return services;
    }

    /// <summary>
    /// Adds a skill from a factory function.
    /// </summary>
    public static IServiceCollection AddSkill(
        this IServiceCollection services,
        Func<IServiceProvider, ISkill> factory)
    {
        // The lambda's return type makes this the factory overload for ISkill, so the delegate
        // runs when the ISkill collection is resolved, not now.
        services.AddSingleton(factory);
        return services;
    }

    /// <summary>
    /// Adds file-based skill directory loading.
    /// </summary>
    public static IServiceCollection AddFileBasedSkills(
        this IServiceCollection services,
        Action<SkillDirectoryOptions>? configureOptions = null)
    {
        var options = new SkillDirectoryOptions();
        configureOptions?.Invoke(options);

        services.AddSingleton(options);
        services.AddSingleton<ISkillLoader, SkillDirectoryLoader>();
        services.AddSingleton<ISkillInstructionProvider, SkillInstructionProvider>();
        // Hosted services start in registration order, so after AddSydeTorSkills, file-based
        // skills register after code-based ones.
        services.AddHostedService<FileBasedSkillDiscoveryService>();

        return services;
    }

    /// <summary>
    /// Adds file-based skills from the specified directories.
    /// </summary>
    public static IServiceCollection AddFileBasedSkills(
        this IServiceCollection services,
        params string[] skillDirectories)
    {
        return services.AddFileBasedSkills(options =>
        {
            // Directories passed here are added without a source tier, unlike the AddDirectory
            // calls in AddAgentSkills.
            options.SkillDirectories.AddRange(skillDirectories);
        });
    }

    /// <summary>
    /// Adds complete Agent Skills support including both registry and file-based loading.
    /// </summary>
    public static IServiceCollection AddAgentSkills(
        this IServiceCollection services,
        string builtInSkillsDirectory,
        string? userSkillsRoot = null,
        Action<SkillRegistryConfiguration>? configureRegistry = null)
    {
        // Register core skill infrastructure
        services.AddSydeTorSkills(configureRegistry);

        // Add file-based skill loading with default 3-tier structure
        services.AddFileBasedSkills(options =>
        {
            // The built-in directory is always added; a null, empty or whitespace user root leaves
            // it as the only directory.
            options.AddDirectory(builtInSkillsDirectory, SkillSource.BuiltIn);

            if (!string.IsNullOrWhiteSpace(userSkillsRoot))
            {
                // For example, a root of "/data/skills" adds "/data/skills/suggested" as Suggested
                // and "/data/skills/imported" as Imported.
                options.AddDirectory(System.IO.Path.Combine(userSkillsRoot, "suggested"), SkillSource.Suggested);
                options.AddDirectory(System.IO.Path.Combine(userSkillsRoot, "imported"), SkillSource.Imported);
            }
        });

        return services;
    }
}

/// <summary>
/// Registers injected code skills one at a time, then asks the registry to discover skills,
/// optionally limited to the named assemblies.
/// </summary>
internal class SkillDiscoveryHostedService : IHostedService
{
    private readonly ISkillRegistry _registry;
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

        // Register code-based skills
        foreach (var skill in _skills)
        {
            try
            {
                await _registry.RegisterAsync(skill, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failing skill is logged and skipped, so one bad registration does not stop the
                // rest or the host start.
                _logger.LogError(ex, "Failed to register skill {SkillId}", skill.SkillId);
            }
        }

        // Scan assemblies
        if (_configuration.AssembliesToScan.Count > 0)
        {
            // The query is lazy: assemblies load only when DiscoverSkillsAsync enumerates it. A
            // name that fails to load is logged without the exception, then dropped by the null
            // filter.
            var assemblies = _configuration.AssembliesToScan
                .Select(name =>
                {
                    try
                    {
                        return System.Reflection.Assembly.Load(name);
                    }
                    catch
                    {
                        _logger.LogWarning("Could not load assembly {Assembly}", name);
                        return null;
                    }
                })
                .Where(a => a != null)
                .Cast<System.Reflection.Assembly>();

            await _registry.DiscoverSkillsAsync(assemblies, cancellationToken);
        }
        else
        {
            // With no assembly names configured, the registry's default discovery scope is used.
            await _registry.DiscoverSkillsAsync(cancellationToken: cancellationToken);
        }

        // The count is the registry total, so it includes skills registered by any source before
        // this point.
        _logger.LogInformation("Skill discovery complete. {Count} skills registered.",
            _registry.GetAllSkills().Count);
    }

    /// <summary>
    /// Registrations stay in the registry after stop, so there is nothing to undo.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Loads skills through ISkillLoader and registers each one, logging failures instead of throwing,
/// so a broken skill directory does not stop the host.
/// </summary>
internal class FileBasedSkillDiscoveryService : IHostedService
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
            var skills = await _loader.LoadSkillsAsync(cancellationToken);

            foreach (var skill in skills)
            {
                try
                {
                    await _registry.RegisterAsync(skill, cancellationToken);
                    _logger.LogInformation(
                        "Registered file-based skill: {SkillId} ({Name}) [{Category}]",
                        skill.SkillId,
                        skill.Name,
                        skill.Category);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to register file-based skill {SkillId}", skill.SkillId);
                }
            }

            // This counts every loaded skill, including any whose registration failed above.
            _logger.LogInformation(
                "File-based skill discovery complete. {Count} skills loaded.",
                skills.Count);
        }
        catch (Exception ex)
        {
            // Catches loader failures; per-skill errors are already handled inside the loop.
            _logger.LogError(ex, "File-based skill discovery failed");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
