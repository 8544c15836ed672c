using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Enforces security policy for skill execution.
/// </summary>
public interface ISkillSecurityPolicy
{
    /// <summary>
    /// Checks if a skill can be auto-enabled based on its metadata.
    /// </summary>
    bool CanAutoEnable(ISkill skill);

    /// <summary>
    /// Checks if a skill execution should be allowed.
    /// </summary>
    SecurityCheckResult CheckExecution(ISkill skill, string functionName, SkillExecutionContext context);

    /// <summary>
    /// Validates that a skill's required permissions are appropriate for its stated purpose.
    /// </summary>
    Task<PermissionValidationResult> ValidatePermissionsAsync(ISkill skill, CancellationToken ct = default);
}
