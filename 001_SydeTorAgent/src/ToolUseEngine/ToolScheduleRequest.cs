/*
 * Describes one call passed to DurableToolScheduler, and a holder for a profile lease opened by
 * OpenNativeBatchAsync.
 */
namespace SydeTor.Agent.ToolUseEngine;

public sealed record ToolScheduleRequest(
    string CallId,
    string ToolId,
    System.Text.Json.Nodes.JsonObject Arguments,
    ToolSchedulingCapability Capability,
    Func<CancellationToken, Task<ScheduledToolResult>> Execute)
{
    /// <summary>
    /// Per-call stop signal, linked with the batch token inside RunOneAsync.
    /// </summary>
    public CancellationToken Cancellation { get; init; }
}

public sealed class ToolSchedulerBatchLease : IAsyncDisposable
{
    private IAsyncDisposable? _lease;
    internal DurableToolScheduler Owner { get; }
    internal string Profile { get; }
    internal bool IsActive => _lease is not null;

    internal ToolSchedulerBatchLease(DurableToolScheduler owner, string profile, IAsyncDisposable lease)
    {
        Owner = owner;
        Profile = profile;
        _lease = lease;
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal idempotent and sets IsActive to false before the lease is
        // released.
        var lease = Interlocked.Exchange(ref _lease, null);
        if (lease is not null) await lease.DisposeAsync();
    }
}
