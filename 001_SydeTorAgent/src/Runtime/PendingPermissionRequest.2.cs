/*
 * Carries a pending permission request: the skill, the function, and the permissions with their
 * levels.
 */
using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

public sealed record PendingPermissionRequest(
    string RequestId,
    string SkillId,
    string SkillName,
    string FunctionName,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<PermissionLevel> PermissionLevels);
