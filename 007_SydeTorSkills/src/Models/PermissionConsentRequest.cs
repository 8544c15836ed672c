namespace SydeTor.Skills.Models;

/// <summary>
/// A request for user consent to permissions a skill does not yet have.
/// </summary>
public record PermissionConsentRequest
{
    /// <summary>Unique identifier for this permission request.</summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>The ID of the skill requesting permission.</summary>
    public required string SkillId { get; init; }

    /// <summary>Human-readable name of the skill.</summary>
    public required string SkillName { get; init; }

    /// <summary>The function being executed that requires permission.</summary>
    public required string FunctionName { get; init; }

    /// <summary>The current session identifier (for session-scoped grants).</summary>
    public string? SessionId { get; init; }

    /// <summary>Permissions that the skill does not have and needs user consent.</summary>
    public required IReadOnlyList<SkillPermission> MissingPermissions { get; init; }
}

/// <summary>
/// The result of a permission consent request.
/// </summary>
public class PermissionConsentResult
{
    /// <summary>Whether the permissions were granted.</summary>
    public bool Approved { get; init; }

    /// <summary>The scope of the grant (if approved).</summary>
    public PermissionGrantScope Scope { get; init; }

    /// <summary>Whether the permissions were already granted (no prompt needed).</summary>
    public bool AlreadyGranted { get; init; }
}
