/*
 * The mission budget contracts: limits a mission runs under, the durable ledger that holds each
 * mission group's reservations, the ambient execution context that ties a running call to its
 * ledger row, and the exception every budget refusal raises.
 */
namespace SydeTor.Abstractions.Budgets;

/// <summary>Caps of one mission; a null cap means unlimited.</summary>
public sealed record MissionBudgetLimits(
    decimal? MaximumCostUsd,
    long? MaximumInputTokens,
    long? MaximumOutputTokens,
    int? MaximumModelCalls,
    int? MaximumToolCalls,
    int? MaximumConcurrentAgents,
    DateTimeOffset? DeadlineUtc)
{
    /// <summary>Throws when a cap is negative (or, for counts, below one).</summary>
    public void Validate()
    {
        if (MaximumCostUsd is < 0m)
            throw new ArgumentOutOfRangeException(nameof(MaximumCostUsd), "A budget cannot be negative.");
        if (MaximumInputTokens is < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumInputTokens));
        if (MaximumOutputTokens is < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumOutputTokens));
        if (MaximumModelCalls is < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumModelCalls));
        if (MaximumToolCalls is < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumToolCalls));
        if (MaximumConcurrentAgents is < 1)
            throw new ArgumentOutOfRangeException(nameof(MaximumConcurrentAgents));
    }
}

public enum MissionBudgetReservationState
{
    Reserved,
    Dispatched,
    Committed,
    Released
}

/// <summary>Estimated cost a reservation holds.</summary>
public sealed record MissionBudgetEstimate(decimal? CostUsd, long InputTokens = 0, long OutputTokens = 0);

/// <summary>One operation's hold on a mission budget.</summary>
public sealed record MissionBudgetReservation(
    string OperationId,
    string MissionId,
    MissionBudgetReservationState State,
    MissionBudgetEstimate Estimate,
    string? PriceVersion = null);

/// <summary>The durable state of one budget reference.</summary>
public sealed record MissionBudgetSnapshot(
    Guid ProfileId,
    string Reference,
    MissionBudgetLimits Limits,
    IReadOnlyList<string> Members,
    IReadOnlyList<MissionBudgetReservation> Reservations);

/// <summary>The durable ledger of mission budgets.</summary>
public interface IMissionBudgetLedger
{
    /// <summary>The budget under <paramref name="reference"/>, or null when none exists.</summary>
    Task<MissionBudgetSnapshot?> ReadAsync(Guid profileId, string reference, CancellationToken ct = default);

    /// <summary>Returns what a reservation did not use to the budget.</summary>
    Task ReleaseUnusedAsync(Guid profileId, string reference, string operationId, CancellationToken ct = default);
}

/// <summary>The ledger row a running mission call is charged to.</summary>
public sealed record MissionBudgetExecutionContext(
    IMissionBudgetLedger Ledger,
    Guid ProfileId,
    string MissionId,
    string Reference);

/// <summary>Ambient budget context of the current async flow.</summary>
public static class MissionBudgetExecutionScope
{
    private static readonly AsyncLocal<MissionBudgetExecutionContext?> Ambient = new();

    public static MissionBudgetExecutionContext? Current => Ambient.Value;

    public static IDisposable Enter(MissionBudgetExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var previous = Ambient.Value;
        Ambient.Value = context;
        return new Restore(previous);
    }

    private sealed class Restore(MissionBudgetExecutionContext? previous) : IDisposable
    {
        public void Dispose() => Ambient.Value = previous;
    }
}

/// <summary>Raised when a call would exceed, or cannot prove, its mission budget.</summary>
public sealed class MissionBudgetExceededException : InvalidOperationException
{
    public MissionBudgetExceededException(string message) : base(message) { }

    public MissionBudgetExceededException(string message, Exception innerException) : base(message, innerException) { }
}
