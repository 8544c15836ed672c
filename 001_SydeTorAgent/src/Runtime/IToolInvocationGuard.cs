#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Hook for host policy checks (HITL approvals, etc.) before any function executes.
/// </summary>
public interface IToolInvocationGuard
{
    /// <summary>Inspects a tool invocation and returns allow/deny with an optional safe reason.</summary>
    Task<ToolGuardDecision> InspectAsync(
        ToolInvocationRequest request,
        CancellationToken ct = default);
}
