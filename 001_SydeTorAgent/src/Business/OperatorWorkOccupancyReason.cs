/*
 * Reason codes an occupancy decision reports; an unset value is InvalidIncoming, the first member.
 */
namespace SydeTor.Agent.Business;

/// <summary>Why OperatorWorkOccupancyPolicy decided as it did.</summary>
public enum OperatorWorkOccupancyReason
{
    InvalidIncoming,
    IncompleteFootprint,
    UnknownExisting,
    IdentityDrift,
    UncertainEffect,
    DuplicateOwnObjective,
    SameSource,
    LiveLease,
    OverlappingResource,
    NoOverlap,
    ExactOwnObjective,
}
