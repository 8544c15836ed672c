/*
 * Gates each scheduled tool call for a session. When the turn has a mission objective, the host's
 * execution check must pass before the call runs or replays. When the turn names a mission budget,
 * the call must also obtain a reservation, which becomes the returned lease. Replay only
 * revalidates and reserves no budget.
 */
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class MissionScheduledToolAdmission(
    AgentSession session,
    IScheduledToolBudgetReservation? budgets = null)
    : IScheduledToolAdmission
{
    public Task ValidateReplayAsync(ScheduledToolRecord call, CancellationToken ct)
        => ValidateExecutionAsync(ct);

    public async Task<IAsyncDisposable> AdmitAsync(ScheduledToolRecord call, CancellationToken ct)
    {
        await ValidateExecutionAsync(ct);
        var budget = session.TurnContext?.MissionBudgetReference;
        // A missing or blank budget yields a no-op lease; a named budget with no reservation
        // adapter throws instead of running without a reservation.
        return string.IsNullOrWhiteSpace(budget)
            ? new UnlimitedReservation()
            : await (budgets
                ?? throw new InvalidOperationException("Configured mission budget requires its reservation adapter."))
                .ReserveAsync(call, budget!, ct);
    }

    private Task ValidateExecutionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Without an objective id the check passes at once; with one but no host fence delegate,
        // the call throws rather than running unchecked.
        return session.TurnContext?.MissionObjectiveId is null
            ? Task.CompletedTask
            : (session.TurnContext.ValidateMissionExecution
                ?? throw new InvalidOperationException("Mission requires the host execution fence."))(ct);
    }

    private sealed class UnlimitedReservation : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
