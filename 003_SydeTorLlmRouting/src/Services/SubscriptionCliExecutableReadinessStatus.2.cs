/*
 * Three readiness outcomes for a subscription CLI executable; Ready is zero, so it is the enum's
 * default.
 */
namespace SydeTor.LlmRouting.Services;

public enum SubscriptionCliExecutableReadinessStatus
{
    Ready = 0,
    ExecutionFailed = 1,
    InfrastructureBlocked = 2
}
