namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// Authoritative model-spend position for one task subtree.
/// </summary>
/// <param name="TaskId">Task whose spend position was snapshotted.</param>
/// <param name="RootTaskId">Top-level task anchoring the subtree budget.</param>
/// <param name="Revision">Budget revision accepted by the ledger.</param>
/// <param name="LimitUsd">Nullable task limit, or <see langword="null"/> for unlimited.</param>
/// <param name="CommittedUsd">Actual provider-reported model cost already committed.</param>
/// <param name="HeldUsd">Outstanding held reservations against the subtree.</param>
/// <param name="HoldReason">Reason recorded when the budget was held or frozen.</param>
public sealed record TaskModelBudgetView(
    string TaskId,
    string RootTaskId,
    long Revision,
    decimal? LimitUsd,
    decimal CommittedUsd,
    decimal HeldUsd,
    string HoldReason)
{
    /// <summary>Committed and held spend through the whole subtree.</summary>
    public required decimal ConservativelyAccountedUsd { get; init; }

    /// <summary>Charges whose exact model cost is unknown and whose ceiling was reserved.</summary>
    public IReadOnlyList<TaskBudgetLiability> UncertainCharges { get; init; } = Array.Empty<TaskBudgetLiability>();

    /// <summary>Remaining spend before the limit, or <see langword="null"/> when unlimited.</summary>
    public decimal? RemainingUsd => LimitUsd is { } limit
        ? Math.Max(0m, limit - CommittedUsd - HeldUsd)
        : null;
}

/// <summary>An uncertain charge known by its final worst-case model ceiling.</summary>
/// <param name="Attempt">Unique charge attempt identifier.</param>
/// <param name="SourceTaskId">Subtask whose evidence caused the worst case.</param>
/// <param name="Provider">Exact provider selected before invocation.</param>
/// <param name="Model">Exact model selected before invocation.</param>
/// <param name="Basis">Quote or reconciliation basis for the ceiling.</param>
/// <param name="CeilingUsd">Final accounted worst case, never lower than a pre-invocation quote.</param>
/// <param name="MissingEvidence">Why exact cost was unavailable.</param>
public sealed record TaskBudgetLiability(
    Guid Attempt,
    string SourceTaskId,
    string Provider,
    string Model,
    string Basis,
    decimal CeilingUsd,
    string MissingEvidence);

/// <summary>Provider pricing quote known before invocation.</summary>
/// <param name="Provider">Exact provider selected.</param>
/// <param name="Model">Exact model selected.</param>
/// <param name="Basis">Pricing or reservation evidence.</param>
/// <param name="CeilingUsd">Maximum model charge that can be incurred.</param>
public sealed record TaskModelQuote(
    string Provider,
    string Model,
    string Basis,
    decimal CeilingUsd);

/// <summary>Unique pending charge used to reserve worst-case model spend.</summary>
/// <param name="RootTaskId">Subtree that owns the limit.</param>
/// <param name="TaskId">Task receiving the charge.</param>
/// <param name="Attempt">Stable attempt identifier.</param>
/// <param name="Quote">Exact provider and worst-case ceiling.</param>
public sealed record TaskModelCharge(
    string RootTaskId,
    string TaskId,
    Guid Attempt,
    TaskModelQuote Quote);

/// <summary>Completed model invocation usage and cost evidence.</summary>
/// <param name="CostUsd">Provider-reported or locally allowlisted direct model cost.</param>
/// <param name="InputTokens">Provider-reported input tokens, when available.</param>
/// <param name="OutputTokens">Provider-reported output tokens, when available.</param>
/// <param name="Basis">Evidence source for the reported cost or token usage.</param>
public sealed record TaskModelUsage(
    decimal? CostUsd,
    long? InputTokens,
    long? OutputTokens,
    string Basis)
{
    /// <summary>Exact or alias model reported by the provider.</summary>
    public string? ProviderReportedModel { get; init; }
}
