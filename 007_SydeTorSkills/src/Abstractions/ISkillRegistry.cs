using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Central registry for all available skills.
/// </summary>
public interface ISkillRegistry
{
    /// <summary>
    /// Registers a skill with the registry.
    /// </summary>
    Task RegisterAsync(ISkill skill, CancellationToken ct = default);

    /// <summary>
    /// Unregisters a skill from the registry.
    /// </summary>
    Task UnregisterAsync(string skillId, CancellationToken ct = default);

    /// <summary>
    /// Gets a skill by ID.
    /// </summary>
    ISkill? GetSkill(string skillId);

    /// <summary>
    /// Gets all registered skills.
    /// </summary>
    IReadOnlyList<ISkill> GetAllSkills();

    /// <summary>
    /// Searches for skills matching a query using keyword matching.
    /// </summary>
    /// <param name="query">Search query (natural language).</param>
    /// <param name="options">Search options.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Matching skills ranked by relevance.</returns>
    Task<IReadOnlyList<SkillSearchResult>> SearchAsync(
        string query,
        SkillSearchOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Gets skills by category.
    /// </summary>
    IReadOnlyList<ISkill> GetByCategory(SkillCategory category);

    /// <summary>
    /// Gets skills by trust level.
    /// </summary>
    IReadOnlyList<ISkill> GetByTrustLevel(SkillTrustLevel trustLevel);

    /// <summary>
    /// Checks if a skill is enabled.
    /// </summary>
    bool IsEnabled(string skillId);

    /// <summary>
    /// Enables or disables a skill.
    /// </summary>
    Task<bool> SetEnabledAsync(string skillId, bool enabled, CancellationToken ct = default);

    /// <summary>
    /// Discovers skills from assemblies.
    /// </summary>
    Task<int> DiscoverSkillsAsync(IEnumerable<System.Reflection.Assembly>? assemblies = null, CancellationToken ct = default);

    /// <summary>
    /// Gets a skill function by skill ID and function name.
    /// </summary>
    SkillFunction? GetFunction(string skillId, string functionName);
}
