/*
 * Carries the verdict on whether a skill function may run; the Allowed and Denied factories fill
 * the two cases.
 */
using System.Collections.Generic;
using SydeTor.Skills.Models;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Result of checking execution permission.
/// </summary>
public class SecurityCheckResult
{
    public bool IsAllowed { get; init; }
    public string? DenialReason { get; init; }
    public List<SkillPermission> MissingPermissions { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public bool RequiresSandbox { get; init; }
    public SecurityRiskLevel RiskLevel { get; init; } = SecurityRiskLevel.Low;

    /// <summary>
    /// Leaves DenialReason null and MissingPermissions empty; risk level defaults to Low unless
    /// given.
    /// </summary>
    public static SecurityCheckResult Allowed(bool requiresSandbox = false, SecurityRiskLevel riskLevel = SecurityRiskLevel.Low) =>
        new() { IsAllowed = true, RequiresSandbox = requiresSandbox, RiskLevel = riskLevel };

    /// <summary>
    /// A null missingPermissions becomes an empty list, so a denial never carries a null list.
    /// </summary>
    public static SecurityCheckResult Denied(string reason, List<SkillPermission>? missingPermissions = null) =>
        new() { IsAllowed = false, DenialReason = reason, MissingPermissions = missingPermissions ?? [] };
}
