/*
 * Keeps the active execution authority in an AsyncLocal so each async flow sees its own value.
 * Enter refuses when an active authority is already visible, then installs a lease that remembers
 * the value it replaced. Disposing the lease deactivates it for every flow holding it and restores
 * the replaced value in the flow where it is still current. ValidateCurrentAsync reruns the
 * caller-supplied live check of the active lease and reports success only if that lease stayed
 * active and current throughout.
 */
namespace SydeTor.Agent.Runtime;

/// <summary>
/// The runtime-owned execution credential. Execution code reads this from an
/// AsyncLocal.
/// </summary>
public sealed record AgentExecutionAuthority(
    Guid EmployeeId,
    Guid ToolProfileId,
    string ActingAgentId,
    string RunId,
    string ProfileBinding,
    string TenantBinding,
    Guid SourceAccountId,
    string Provider,
    string Model,
    string TaskId);

/// <summary>
/// Access to the continuously valid execution authority.
/// </summary>
public interface IAgentExecutionAuthorityAccessor
{
    AgentExecutionAuthority? Current { get; }

    /// <summary>Fails closed on nested execution and isolates async completions by ExecutionContext.</summary>
    IDisposable Enter(
        AgentExecutionAuthority authority,
        Func<CancellationToken, ValueTask<bool>> validateLive);

    /// <summary>Reruns the live validation of the active authority and checks ambient cancellation.</summary>
    ValueTask<bool> ValidateCurrentAsync(CancellationToken ct);
}

public sealed class AsyncLocalAgentExecutionAuthorityAccessor
    : IAgentExecutionAuthorityAccessor
{
    readonly AsyncLocal<Lease?> current = new();

    /// <summary>
    /// Child flows keep a copy of the lease reference, so a lease disposed elsewhere can still be
    /// visible; the Active check makes it read as null there.
    /// </summary>
    public AgentExecutionAuthority? Current => current.Value is { Active: true } lease ? lease.Authority : null;

    public IDisposable Enter(AgentExecutionAuthority authority, Func<CancellationToken, ValueTask<bool>> validateLive)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(validateLive);
        // An inactive leftover lease does not count as nested; it is kept as the prior value
        // instead.
        if (Current is not null)
            throw new UnauthorizedAccessException("Nested execution authority is not allowed.");
        var lease = new Lease(authority, validateLive, current.Value, this);
        current.Value = lease;
        return lease;
    }

    public async ValueTask<bool> ValidateCurrentAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var lease = current.Value;
        if (lease is not { Active: true }) return false;
        // The lease is captured before awaiting, so the checks afterwards detect disposal or
        // replacement during validation.
        var live = await lease.ValidateLive(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // Example: if the lease is disposed while ValidateLive is pending, a true result still
        // yields false.
        return live && lease.Active && ReferenceEquals(current.Value, lease);
    }

    sealed class Lease : IDisposable
    {
        /// <summary>
        /// The active flag is shared by all flows holding this lease, while restoring prior affects
        /// only the disposing flow.
        /// </summary>
        Lease? prior; AsyncLocalAgentExecutionAuthorityAccessor owner; int active;
        public Lease(
            AgentExecutionAuthority authority,
            Func<CancellationToken, ValueTask<bool>> validateLive,
            Lease? prior,
            AsyncLocalAgentExecutionAuthorityAccessor owner)
        {
            this.prior = prior; this.owner = owner; active = 1;
            Authority = authority; ValidateLive = validateLive;
        }

        public bool Active => Volatile.Read(in active) == 1;
        public AgentExecutionAuthority Authority { get; }
        public Func<CancellationToken, ValueTask<bool>> ValidateLive { get; }

        public void Dispose()
        {
            // Only the first Dispose has any effect.
            if (Interlocked.Exchange(ref active, 0) == 0)
                return;
            // In a flow where a different value is current, that value is left as it is.
            if (ReferenceEquals(owner.current.Value, this)) owner.current.Value = prior;
        }
    }
}
