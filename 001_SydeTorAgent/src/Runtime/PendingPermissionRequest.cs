using SydeTor.Skills.Models;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// A permission request that has been received from a channel and
/// is waiting for a human operator to respond.
/// </summary>
public sealed record PendingPermissionRequest(
    string RequestId,
    string SkillId,
    string SkillName,
    string FunctionName,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<PermissionLevel> PermissionLevels,
    string? SessionId = null);
