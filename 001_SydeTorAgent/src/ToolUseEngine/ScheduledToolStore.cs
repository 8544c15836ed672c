/*
 * Declares the scheduled tool contracts. A store takes a per-profile lease, registers a record
 * with its JSON arguments, updates a record only against an expected version, and reads a turn's
 * records. A budget reservation returns a disposable, a budget lease has dispatch and completion
 * steps, and an outcome inspector returns a result for a call.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Uncertain is its own state beside Failed and Completed.
/// </summary>
public enum ScheduledToolState { Queued, Running, Completed, Failed, Cancelled, Uncertain }

public interface IScheduledToolBudgetLease : IAsyncDisposable
{
    Task MarkDispatchedAsync(CancellationToken ct);
    Task CompleteAsync(ScheduledToolResult result, CancellationToken ct);
}

public interface IScheduledToolBudgetReservation
{
    Task<IAsyncDisposable> ReserveAsync(ScheduledToolRecord call, string budgetReference, CancellationToken ct);
}

public interface IScheduledToolOutcomeInspector
{
    Task<ScheduledToolResult> InspectAsync(ScheduledToolRecord call, CancellationToken ct);
}

public interface IScheduledToolStore
{
    Task<IAsyncDisposable> AcquireProfileLeaseAsync(string profile, CancellationToken ct);
    Task<ScheduledToolRecord> RegisterAsync(ScheduledToolRecord record, JsonObject arguments, CancellationToken ct);
    Task<bool> UpdateAsync(ScheduledToolRecord record, long expectedVersion, CancellationToken ct);
    Task<IReadOnlyList<ScheduledToolRecord>> ReadTurnAsync(ToolScheduleIdentity identity, CancellationToken ct);
}
