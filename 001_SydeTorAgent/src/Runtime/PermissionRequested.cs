/*
 * Describes a turn event that names the skill, function and permissions of one permission request.
 */
using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Permissions and PermissionLevels are separate lists, and nothing here ties their lengths or
/// order together.
/// </summary>
public sealed record PermissionRequested(
    string TurnId,
    string RequestId,
    string SkillId,
    string SkillName,
    string FunctionName,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<PermissionLevel> PermissionLevels) : TurnEvent(TurnId);
