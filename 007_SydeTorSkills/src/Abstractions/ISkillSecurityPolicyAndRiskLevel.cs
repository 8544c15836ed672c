using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Extended security policy interface for skills with sandboxing and permission support.
/// </summary>
public interface ISkillSecurityPolicy
{
    /// <summary>
    /// Checks if a skill can be executed in the given context.
    /// </summary>
    Task<SecurityCheckResult> CheckExecutionAllowedAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Checks if the skill requires sandboxing.
    /// </summary>
    bool RequiresSandbox(ISkill skill);

    /// <summary>
    /// Checks if the skill can be auto-enabled for a user.
    /// </summary>
    bool CanAutoEnable(ISkill skill);

    /// <summary>
    /// Checks if a specific user has access to a skill.
    /// </summary>
    Task<bool> CanUserAccessSkillAsync(
        ISkill skill,
        string userId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the effective permissions for a skill execution.
    /// </summary>
    Task<IReadOnlyList<SkillPermission>> GetEffectivePermissionsAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default);
}

/// <summary>
/// Risk level for security checks and script analysis.
/// Ordered from least to most severe.
/// </summary>
public enum SecurityRiskLevel
{
    /// <summary>
    /// Values rely on declaration order, so comparisons like "at least High" depend on keeping None
    /// lowest and Critical highest; insert new levels in order.
    /// </summary>
    None,
    Low,
    Medium,
    High,
    Critical
}
