using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// The dispatch side of the isolation contract: admits a verified provider
/// ceiling, atomically holds it against the remaining shared-state permits, and
/// reconciles or retires the hold once the process ends.
/// </summary>
public interface ITaskModelBudgetStore
{
    /// <summary>Reads the shared account and cap view that applies to the task.</summary>
    Task<TaskModelBudgetView> ReadBudgetAsync(string taskId, CancellationToken ct = default);

    /// <summary>Sets or clears the single authoritative shared cap.</summary>
    /// <returns>The committed shared account and cap view.</returns>
    Task<TaskModelBudgetView> SetBudgetAsync(string taskId, string expectedRoot, long expectedRevision, decimal? limitUsd, CancellationToken ct = default);

    /// <summary>
    /// Retires a provider execution whose process-tree outcome cannot be proven
    /// by accounting the reviewed maximum against the exact shared cap permit.
    /// </summary>
    Task<TaskModelBudgetView> AccountUncertainAsync(string taskId, string expectedRoot, long revision, Guid attempt, CancellationToken ct = default);

    /// <summary>
    /// Marks the current isolated execution scope as an installed, proved local
    /// runtime. Only a task-tree ancestor who controls the selected executable
    /// can enter it. Ordinary local routes and normal child tasks retain their
    /// source identity and therefore cannot mint an unbilled hold.
    /// </summary>
    Task<IDisposable> OpenUnmeteredAsync(string taskId, CancellationToken ct);

    /// <summary>
    /// Admits a verified ceiling into the one atomic shared request-and-meter
    /// hold. <see cref="TaskModelQuote.Basis"/> determines whether no charge is
    /// possible or the reserved amount must equal the exact verified ceiling.
    /// </summary>
    Task<TaskModelCharge> AdmitChargeAsync(string taskId, Guid attempt, TaskModelQuote quote, CancellationToken ct);

    /// <summary>
    /// Rolls back a reservation given for a call that never dispatched,
    /// so pre-flight and orchestration overhead stay out of the cap.
    /// </summary>
    Task ReleaseUnspentAsync(TaskModelCharge charge, CancellationToken ct);

    /// <summary>
    /// Converts the hold to recorded accounting. Missing reported cost is
    /// honest uncertainty, never a reason to drop the existing reservation.
    /// </summary>
    Task RecordChargeAsync(TaskModelCharge charge, TaskModelUsage? reported, CancellationToken ct);
}
