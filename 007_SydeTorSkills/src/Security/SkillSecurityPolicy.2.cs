/*
 * Decides whether a skill may run, how risky it is and whether it needs a sandbox, reading only
 * the registry configuration. CheckExecutionAllowedAsync first denies a run when the context lacks
 * any permission the skill requires. Otherwise it builds an allowed result from
 * CalculateRiskLevel, RequiresSandbox and a warning for each permission above Standard.
 * Comparisons on trust and permission levels rely on the order of those enum values, and every
 * async method returns an already completed task.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.FileSkills;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Security;

/// <summary>
/// Default skill security policy with configurable sandboxing.
/// </summary>
public class SkillSecurityPolicy : ISkillSecurityPolicy
{
    private readonly SkillRegistryConfiguration _configuration;
    private readonly ILogger<SkillSecurityPolicy> _logger;

    public SkillSecurityPolicy(
        SkillRegistryConfiguration configuration,
        ILogger<SkillSecurityPolicy> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<SecurityCheckResult> CheckExecutionAllowedAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        var missingPermissions = new List<SkillPermission>();
        var warnings = new List<string>();

        // Check if context has all required permissions
        foreach (var required in skill.RequiredPermissions)
        {
            if (!context.HasPermission(required))
            {
                missingPermissions.Add(required);
            }
        }

        // A denial returns before risk or sandbox is computed. The log lists permission IDs, the
        // returned message uses display names, and the result carries every missing permission.
        if (missingPermissions.Count > 0)
        {
            _logger.LogWarning(
                "Skill {SkillId} execution denied - missing permissions: {Permissions}",
                skill.SkillId,
                string.Join(", ", missingPermissions.Select(p => p.PermissionId)));

            return Task.FromResult(SecurityCheckResult.Denied(
                "Missing required permissions: " + string.Join(", ", missingPermissions.Select(p => p.Name)),
                missingPermissions));
        }

        // Determine risk level
        var riskLevel = CalculateRiskLevel(skill, context);

        // Check if sandbox is required
        var requiresSandbox = RequiresSandbox(skill);

        // Check for warnings
        foreach (var permission in skill.RequiredPermissions.Where(p => p.Level > PermissionLevel.Standard))
        {
            warnings.Add("Skill uses elevated permission: " + permission.Name);
        }

        return Task.FromResult(new SecurityCheckResult
        {
            IsAllowed = true,
            RequiresSandbox = requiresSandbox,
            RiskLevel = riskLevel,
            Warnings = warnings
        });
    }

    /// <inheritdoc />
    public bool RequiresSandbox(ISkill skill)
    {
        // With this configuration flag off, no skill is sandboxed, whatever its trust level.
        if (!_configuration.RequireSandboxForUntrusted)
            return false;

        // Any trust level ordered below Verified needs a sandbox; Verified and the levels above it
        // do not.
        return skill.TrustLevel < SkillTrustLevel.Verified;
    }

    /// <inheritdoc />
    public bool CanAutoEnable(ISkill skill)
    {
        // File skills from community source can auto-enable with standard permissions
        if (skill.TrustLevel < SkillTrustLevel.Verified)
        {
            // Below Verified, only a FileBasedSkill at Community trust can auto-enable, and only
            // when every required permission is exactly Standard. An empty permission list passes,
            // because All is true when there are no items.
            if (skill is FileBasedSkill fileSkill && fileSkill.TrustLevel == SkillTrustLevel.Community)
            {
                return skill.RequiredPermissions.All(p => p.Level == PermissionLevel.Standard);
            }
            return false;
        }

        // Verified or higher auto-enables regardless of the permissions it requires.
        return true;
    }

    /// <inheritdoc />
    public Task<bool> CanUserAccessSkillAsync(ISkill skill, string userId, CancellationToken ct = default)
    {
        // All users can access all skills
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SkillPermission>> GetEffectivePermissionsAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        // Return intersection of skill requirements and user grants
        var effective = skill.RequiredPermissions
            .Where(p => context.HasPermission(p))
            .ToList();

        return Task.FromResult<IReadOnlyList<SkillPermission>>(effective);
    }

    private SecurityRiskLevel CalculateRiskLevel(ISkill skill, SkillExecutionContext context)
    {
        // Any trust value not listed here falls back to Medium.
        var baseLevel = skill.TrustLevel switch
        {
            SkillTrustLevel.System => SecurityRiskLevel.None,
            SkillTrustLevel.Trusted => SecurityRiskLevel.Low,
            SkillTrustLevel.Verified => SecurityRiskLevel.Low,
            SkillTrustLevel.Community => SecurityRiskLevel.Medium,
            SkillTrustLevel.Untrusted => SecurityRiskLevel.High,
            _ => SecurityRiskLevel.Medium
        };

        // Elevate risk based on permissions
        var hasElevated = skill.RequiredPermissions.Any(p => p.Level >= PermissionLevel.Elevated);
        var hasSystem = skill.RequiredPermissions.Any(p => p.Level >= PermissionLevel.System);

        // The System check comes first, so any System-level permission makes the risk Critical
        // even for a System-trust skill. For example, a Trusted skill (Low) that needs an Elevated
        // permission becomes High, while an Untrusted skill (High) stays High.
        if (hasSystem)
            return SecurityRiskLevel.Critical;
        if (hasElevated && baseLevel < SecurityRiskLevel.High)
            return SecurityRiskLevel.High;

        return baseLevel;
    }

}
