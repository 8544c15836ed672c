namespace SydeTor.Agent.Runtime;

/// <summary>
/// Applies every guard in order — the first deny stops the chain — returning the
/// first approval requirement only when every guard allows it. This lets
/// a catalogue's destructive-operation policy compose with a separate
/// application-owned confirmation guard without either seeing the other.
/// </summary>
public sealed class CompositeToolInvocationGuard : IToolInvocationGuard
{
    private readonly IReadOnlyList<IToolInvocationGuard> _guards;

    public CompositeToolInvocationGuard(
        IEnumerable<IToolInvocationGuard> guards)
    {
        ArgumentNullException.ThrowIfNull(guards);
        _guards = guards.Where(g => g is not null).ToArray();
        if (_guards.Any(g => ReferenceEquals(g, this)))
            throw new ArgumentException(
                "A composite guard cannot contain itself.", nameof(guards));
    }

    public CompositeToolInvocationGuard(params IToolInvocationGuard[] guards)
        : this((IEnumerable<IToolInvocationGuard>)guards)
    {
    }

    /// <summary>The contained guards in application order.</summary>
    public IReadOnlyList<IToolInvocationGuard> Guards => _guards;

    public async Task<ToolGuardDecision> InspectAsync(
        ToolInvocationRequest request, CancellationToken ct = default)
    {
        ToolGuardDecision? escalation = null;
        foreach (IToolInvocationGuard guard in _guards)
        {
            ct.ThrowIfCancellationRequested();
            ToolGuardDecision decision = await guard.InspectAsync(request, ct)
                .ConfigureAwait(false);
            if (!decision.Allowed)
                return decision;
            escalation ??= decision.RequiresApproval ? decision : null;
        }
        return escalation ?? ToolGuardDecision.Allow();
    }
}
