namespace SydeTor.Abstractions.Budgets;

/// <summary>Lifecycle state of one admitted metered-call charge.</summary>
public enum TaskChargeState
{
    /// <summary>
    /// Admitted and possibly running; its full ceiling counts as held.
    /// </summary>
    Dispatched,
    /// <summary>
    /// No cost was reported. The ceiling stays held, and a positive ceiling blocks further paid
    /// admissions.
    /// </summary>
    Uncertain,
    /// <summary>
    /// Reported cost is committed; the ceiling no longer counts.
    /// </summary>
    Settled,
    /// <summary>
    /// Released before dispatch; later recording throws.
    /// </summary>
    Unspent,
    /// <summary>
    /// Uncertain model work was retired by accounting its exact verified
    /// ceiling. The reservation remains held — the work was executed and only
    /// its real cost is unknown — and late provider usage may still refine the
    /// spend (a cheaper actual charge refunds the difference).
    /// </summary>
    AccountedCeiling,
}

/// <summary>A model charge admitted against the root task's budget account.</summary>
/// <param name="Charge">The authoritative charge permit.</param>
/// <param name="ProcessId">
/// Process evidence, sufficient for the OS shutdown restart journal to terminate
/// and release a lease orphaned by displaced or exited hosting.
/// </param>
/// <param name="ProcessStartUtcTicks">
/// Boot-monotonic process identity for crash-safe evidence after process ids
/// have been reused. Zero is retired evidence.
/// </param>
/// <param name="State">Whether the reservation was returned or still guards possible spend.</param>
/// <param name="Usage">Reported cost and tokens; null until a definitive reply arrives.</param>
public sealed record TaskChargeEntry(
    TaskModelCharge Charge,
    int ProcessId,
    long ProcessStartUtcTicks,
    TaskChargeState State,
    TaskModelUsage? Usage = null);
