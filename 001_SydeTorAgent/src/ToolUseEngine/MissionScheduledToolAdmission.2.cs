/*
 * Gates each replay and execution of a scheduled tool for a mission turn. When the session's turn
 * context names a mission objective, the host-supplied execution check must pass first. Admission
 * then reserves budget through the adapter when the turn carries a budget reference. Without an
 * objective the check is skipped, and without a reference the returned lease does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AgentAbstractions.ToolUseEngine;

#nullable enable

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
///     Mission-owned admission: a durably selected objective attempt must
///     reacquire the same host fence before every replay/execution and
///     hold a pre-execution reserved-credit lease across side effects when
///     the mission has an enforced budget.
/// </summary>
public sealed class MissionScheduledToolAdmission
    : IScheduledToolAdmission
{
    public MissionScheduledToolAdmission(
        AgentSession session,
        IScheduledToolBudgetReservation? budgets = null )
    {
        _session = session;
        _budgets = budgets;
    }

    public Task ValidateReplayAsync(
        ScheduledToolRecord call,
        CancellationToken ct )
    {
        return ValidateExecutionAsync( ct );
    }

    public async Task<IAsyncDisposable> AdmitAsync(
        ScheduledToolRecord call,
        CancellationToken ct )
    {
        await ValidateExecutionAsync( ct );
        // A blank or missing reference means there is no enforced budget, so a lease that does
        // nothing on dispose is returned. A present reference with no adapter throws rather than
        // running unreserved.
        var reference =
            _session.TurnContext
                ?.MissionBudgetReference;
        if ( string.IsNullOrWhiteSpace(reference) )
        {
            return new UnlimitedReservation();
        }

        return await ( _budgets
                       ?? throw new InvalidOperationException(
                           "Configured mission budget requires its "
                           + "reservation adapter." ) )
            .ReserveAsync(
                call,
                reference!,
                ct );
    }

    /// <summary>
    /// Throws when an objective is set but no ValidateMissionExecution delegate was supplied.
    /// Otherwise it returns that delegate's task for the caller to await, or a completed task when
    /// there is no objective.
    /// </summary>
    private Task ValidateExecutionAsync(
        CancellationToken ct )
    {
        ct.ThrowIfCancellationRequested();
        return _session.TurnContext
                   ?.MissionObjectiveId
               is not null
            ? ( _session.TurnContext
                         .ValidateMissionExecution
                ?? throw new InvalidOperationException(
                    "Mission requires the host execution fence." ) )( ct )
            : Task.CompletedTask;
    }

    private sealed class UnlimitedReservation
        : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }

    private readonly AgentSession
        _session;

    private readonly IScheduledToolBudgetReservation?
        _budgets;
}
