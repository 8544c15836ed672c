using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Base class for skills providing common functionality and metadata defaults.
/// </summary>
public abstract class SkillBase : ISkill
{
    /// <summary>
    /// Stays null until InitializeAsync runs; the registry calls that before the availability
    /// check.
    /// </summary>
    protected IServiceProvider? ServiceProvider { get; private set; }

    /// <inheritdoc/>
    public abstract string SkillId { get; }

    /// <inheritdoc/>
    public abstract string Name { get; }

    /// <inheritdoc/>
    public abstract string Description { get; }

    /// <inheritdoc/>
    public virtual string Version => "1.0.0";

    /// <inheritdoc/>
    public abstract SkillCategory Category { get; }

    /// <inheritdoc/>
    public virtual SkillTrustLevel TrustLevel => SkillTrustLevel.Verified;

    /// <inheritdoc/>
    public virtual IReadOnlyList<SkillPermission> RequiredPermissions => [];

    /// <inheritdoc/>
    public virtual IReadOnlyList<string> Keywords => [];

    /// <inheritdoc/>
    public abstract IEnumerable<SkillFunction> GetFunctions();

    /// <inheritdoc/>
    public abstract Task<SkillResult> ExecuteAsync(string functionName, SkillExecutionContext context, CancellationToken ct = default);

    /// <inheritdoc/>
    public virtual Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(true);

    /// <inheritdoc/>
    public virtual Task InitializeAsync(IServiceProvider serviceProvider)
    {
        // Subclasses that override InitializeAsync must call this base method, or
        // GetRequiredService will throw.
        ServiceProvider = serviceProvider;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets a required service from the service provider.
    /// </summary>
    protected T GetRequiredService<T>() where T : notnull
    {
        // Throws instead of returning default so a skill used before registration fails straight
        // away.
        if (ServiceProvider == null)
            throw new InvalidOperationException("Skill has not been initialized");

        return ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>
    /// Gets an optional service from the service provider.
    /// </summary>
    protected T? GetService<T>() where T : class
    {
        // Returns null both when the skill is not initialized and when the service is not
        // registered.
        return ServiceProvider?.GetService<T>();
    }
}
