using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Continual;

/// <summary>A resource a mission instance is authorized against — an identity, not a capability list.</summary>
public sealed record MissionResource(MissionResourceKind Kind, string Identity);

/// <summary>One resource plus the authority a user grant confers on it.</summary>
/// <remarks>
/// A grant's <see cref="MissionEffect"/> lives here, per opted-in resource, so different
/// resources on the same instance can carry different authority.
/// </remarks>
public sealed record MissionResourceGrant(MissionResource Resource, MissionEffect Effects, string Provenance, bool Explicit = false);

/// <summary>
/// An action's resource identity, the effect it carries, and its partition key.
/// </summary>
public sealed record MissionAction(MissionResource Resource, MissionEffect Effects, string PartitionKey);

/// <summary>The mission/envelope authority decision for one proposed action.</summary>
public sealed record MissionAuthorityResult(MissionAuthorityDecision Decision, string ReasonCode)
{
    /// <summary>Whether the action may execute within the mission.</summary>
    public bool Allowed => Decision == MissionAuthorityDecision.ExecuteWithinMission;
}
