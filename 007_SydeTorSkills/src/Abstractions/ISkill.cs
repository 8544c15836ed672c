using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Core interface for swarm skills. Skills are containers of related functions
/// that form a capability area (e.g., GitHub, Jira, WebSearch).
/// </summary>
public interface ISkill
{
    /// <summary>
    /// Unique identifier for this skill (e.g., "github", "jira").
    /// </summary>
    string SkillId { get; }

    /// <summary>
    /// Human-readable name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Description of what this skill provides.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Version of this skill.
    /// </summary>
    string Version { get; }

    /// <summary>
    /// Category this skill belongs to.
    /// </summary>
    SkillCategory Category { get; }

    /// <summary>
    /// Trust level determining enablement behavior.
    /// </summary>
    SkillTrustLevel TrustLevel { get; }

    /// <summary>
    /// Permissions required by this skill.
    /// </summary>
    IReadOnlyList<SkillPermission> RequiredPermissions { get; }

    /// <summary>
    /// Keywords for matching queries to this skill.
    /// </summary>
    IReadOnlyList<string> Keywords { get; }

    /// <summary>
    /// Gets all functions this skill provides.
    /// </summary>
    IEnumerable<SkillFunction> GetFunctions();

    /// <summary>
    /// Executes a specific function of this skill.
    /// </summary>
    /// <param name="functionName">Name of the function to execute.</param>
    /// <param name="context">Execution context with inputs and credentials.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result of the execution.</returns>
    Task<SkillResult> ExecuteAsync(
        string functionName,
        SkillExecutionContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Checks if this skill is available on the current system.
    /// May check for required binaries, connections, etc.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    /// <summary>
    /// Called when the skill is registered with the skill registry.
    /// Allows skill to perform initialization.
    /// </summary>
    Task InitializeAsync(System.IServiceProvider serviceProvider);
}
