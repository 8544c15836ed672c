/*
 * Records describing a versioned list of rules that map work onto resources by domain and access,
 * and the resources such a projection yields.
 */
namespace SydeTor.Agent.Business;

public sealed record OperatorWorkResourceRule(
    string Domain,
    OperatorWorkResourceAccess Access,
    OperatorWorkResourceProjectionKind Kind,
    string? IdentityTemplate = null,
    bool PartitionWideRead = false,
    string? WhenToolId = null);

public sealed record OperatorWorkResourceProjection(
    int SchemaVersion,
    IReadOnlyList<OperatorWorkResourceRule> Rules);

public sealed record OperatorWorkProjectedResource(
    OperatorWorkResource Resource,
    bool PartitionWideRead = false);

public sealed record OperatorWorkLateBoundResource(
    string Domain,
    OperatorWorkResourceAccess Access,
    string Reason);

/// <summary>
/// Splits the result into resources already identified, possibly flagged as partition-wide reads,
/// and domains whose target is bound later, each with a reason.
/// </summary>
public sealed record OperatorWorkResourcePlan(
    IReadOnlyList<OperatorWorkProjectedResource> KnownResources,
    IReadOnlyList<OperatorWorkLateBoundResource> LateBoundResources);
