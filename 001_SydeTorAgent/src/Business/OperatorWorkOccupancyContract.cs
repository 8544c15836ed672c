/*
 * Immutable records that carry an operator work item's identity and resource footprint in a
 * request, describe an occupancy already recorded with its state, and return a decision made of a
 * kind, a reason and an optional objective id.
 */
namespace SydeTor.Agent.Business;

public sealed record OperatorWorkOccupancyIdentity(
    int TenantId,
    int EmployeeId,
    long TriggerId,
    string OperationId,
    string OperatorId,
    string AgentId,
    string PayloadSha256,
    string WorkSha256,
    string SourceId);

public sealed record OperatorWorkResource(
    string Domain,
    string Target,
    OperatorWorkResourceAccess Access);

public sealed record OperatorWorkOccupancyRequest(
    OperatorWorkOccupancyIdentity Identity,
    bool FootprintComplete,
    IReadOnlyList<OperatorWorkResource> Resources);

public sealed record OperatorWorkOccupancyExisting(
    OperatorWorkOccupancyIdentity Identity,
    Guid? ObjectiveId,
    bool FootprintComplete,
    IReadOnlyList<OperatorWorkResource> Resources,
    OperatorWorkOccupancyState State);

/// <summary>
/// ObjectiveId defaults to null, so a decision can be built from its kind and reason alone.
/// </summary>
public sealed record OperatorWorkOccupancyDecision(
    OperatorWorkOccupancyDecisionKind Kind,
    OperatorWorkOccupancyReason Reason,
    Guid? ObjectiveId = null);
