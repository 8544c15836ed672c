/*
 * Lists readiness outcomes for a CLI executable; Ready is the zero, default value.
 */
#nullable disable

namespace SydeTor.LlmRouting.Services;

public enum SubscriptionCliExecutableReadinessStatus
{
    Ready,
    ExecutionFailed,
    InfrastructureBlocked,
}
