/*
 * Error classes a prospecting provider can report, each with a fixed numeric value.
 */
namespace SydeTor.Agent.Prospecting;

public enum ProspectProviderError
{
    Authentication = 0,
    PlanRestriction = 1,
    RateLimited = 2,
    Unavailable = 3,
    InvalidRequest = 4,
    InvalidResponse = 5,
    Pending = 6,
}
