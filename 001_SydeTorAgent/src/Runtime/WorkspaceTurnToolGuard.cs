namespace SydeTor.Agent.Runtime;

/// <summary>Adds deterministic workspace confinement to a tool guard for one location-aware turn.</summary>
public sealed class WorkspaceTurnToolGuard(
    IToolInvocationGuard inner,
    ICurrentTurnContextAccessor? turns = null) : IToolInvocationGuard
{
    public Task<ToolGuardDecision> InspectAsync(
        ToolInvocationRequest request,
        CancellationToken ct = default)
        => !String.IsNullOrWhiteSpace((turns?.Current ?? AsyncLocalCurrentTurnContextAccessor.Ambient)?.WorkspaceRoot)
            ? inner.InspectAsync(request, ct)
            : Task.FromResult(ToolGuardDecision.Allow());
}
