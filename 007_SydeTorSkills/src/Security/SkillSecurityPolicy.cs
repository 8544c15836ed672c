/*
 * Decides whether a skill may run and how risky it is, from its trust level and the permissions it
 * requires. CheckExecutionAllowedAsync first collects the required permissions the execution
 * context lacks and denies with that list; only when none are missing does it compute a risk
 * level, the sandbox need and warnings for Sensitive-or-higher permissions. Sandboxing also
 * depends on the registry configuration's RequireSandboxForUntrusted flag.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Abstractions;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Security;

/// <summary>
/// Default security policy for skill execution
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

    public Task<SecurityCheckResult> CheckExecutionAllowedAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        var missingPermissions = new List<SkillPermission>();
        var warnings = new List<string>();

        // Check required permissions
        foreach (var required in skill.RequiredPermissions)
        {
            if (!context.HasPermission(required))
            {
                missingPermissions.Add(required);
            }
        }

        // Denial returns before the risk and sandbox steps run; the log lists permission ids while
        // the returned reason lists display names.
        if (missingPermissions.Count > 0)
        {
            _logger.LogWarning(
                "Skill {SkillId} execution denied - missing permissions: {Permissions}",
                skill.SkillId,
                string.Join(", ", missingPermissions.Select(p => p.PermissionId)));

            return Task.FromResult(
                SecurityCheckResult.Denied(
                    "Missing required permissions: " + string.Join(", ", missingPermissions.Select(p => p.Name)),
                    missingPermissions));
        }

        // Calculate risk level
        var riskLevel = CalculateRiskLevel(skill, context);

        // Check if sandbox is required
        var requiresSandbox = RequiresSandbox(skill);

        // Add warnings for non-standard permissions
        foreach (var permission in skill.RequiredPermissions.Where(p => p.Level >= PermissionLevel.Sensitive))
        {
            warnings.Add($"Skill uses elevated permission: {permission.Name}");
        }

        var result = new SecurityCheckResult
        {
            IsAllowed = true,
            RequiresSandbox = requiresSandbox,
            RiskLevel = riskLevel,
            Warnings = warnings
        };

        return Task.FromResult(result);
    }

    public bool RequiresSandbox(ISkill skill)
    {
        // With the flag off, no trust level needs a sandbox.
        if (!_configuration.RequireSandboxForUntrusted)
            return false;

        // Only Community and Untrusted skills require sandbox
        return skill.TrustLevel switch
        {
            SkillTrustLevel.System => false,
            SkillTrustLevel.Trusted => false,
            SkillTrustLevel.Verified => false,
            SkillTrustLevel.Community => true,
            SkillTrustLevel.Untrusted => true,
            _ => false
        };
    }

    /// <summary>
    /// Trust at Verified or above enables; below it, the comparison relies on the enum order of the
    /// trust levels.
    /// </summary>
    public bool CanAutoEnable(ISkill skill)
    {
        // Untrusted and Community skills never auto-enable.
        if (skill.TrustLevel < SkillTrustLevel.Verified)
        {
            // Special case: Community skills from legacy single-file installs
            // can auto-install ONLY if all their permissions are Standard.
            if (skill is FileSkills.FileBasedSkill fileSkill &&
                fileSkill.TrustLevel == SkillTrustLevel.Community)
            {
                // All returns true on an empty permission list, so a Community file skill
                // requiring nothing auto-enables.
                return skill.RequiredPermissions.All(p => p.Level == PermissionLevel.Standard);
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every user is allowed here; subclasses can override this to restrict access.
    /// </summary>
    public virtual Task<bool> CanUserAccessSkillAsync(
        ISkill skill,
        string? userId,
        CancellationToken ct = default)
    {
        // Default implementation - override for multi-tenant scenarios
        return Task.FromResult(true);
    }

    /// <summary>
    /// Missing permissions are dropped from the result rather than reported, so this list can be
    /// shorter than RequiredPermissions.
    /// </summary>
    public Task<IReadOnlyList<SkillPermission>> GetEffectivePermissionsAsync(
        ISkill skill,
        SkillExecutionContext context,
        CancellationToken ct = default)
    {
        // Return the required permissions the context holds
        return Task.FromResult<IReadOnlyList<SkillPermission>>(
            skill.RequiredPermissions.Where(p => context.HasPermission(p)).ToList());
    }

    /// <summary>
    /// Starts from a base level set by trust, then only raises it for elevated or admin
    /// permissions. Example: a Verified skill (Low) with one Elevated permission returns High; an
    /// Untrusted skill (High) with the same permission stays High.
    /// </summary>
    private SecurityRiskLevel CalculateRiskLevel(ISkill skill, SkillExecutionContext context)
    {
        var baseLevel = skill.TrustLevel switch
        {
            SkillTrustLevel.System => SecurityRiskLevel.None,
            SkillTrustLevel.Trusted => SecurityRiskLevel.Low,
            SkillTrustLevel.Verified => SecurityRiskLevel.Low,
            SkillTrustLevel.Community => SecurityRiskLevel.Medium,
            SkillTrustLevel.Untrusted => SecurityRiskLevel.High,
            _ => SecurityRiskLevel.Medium
        };

        // Increase risk based on elevated permissions
        var hasElevated = skill.RequiredPermissions.Any(p => p.Level >= PermissionLevel.Elevated);
        var hasAdmin = skill.RequiredPermissions.Any(p => p.Level >= PermissionLevel.Admin);

        // Checked before the elevated case so any Admin permission yields Critical whatever the
        // trust level.
        if (hasAdmin)
            return SecurityRiskLevel.Critical;

        // Only raises the level; a base of High or above is returned unchanged.
        if (hasElevated && baseLevel < SecurityRiskLevel.High)
            return SecurityRiskLevel.High;

        return baseLevel;
    }
}
