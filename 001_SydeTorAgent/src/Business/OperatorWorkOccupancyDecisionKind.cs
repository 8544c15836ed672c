/*
 * Possible outcomes of an occupancy decision: defer, acquire, or join.
 */
namespace SydeTor.Agent.Business;

public enum OperatorWorkOccupancyDecisionKind
{
    Defer,
    AcquireNewOccupancy,
    JoinOwnObjective,
}
