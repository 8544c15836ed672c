namespace SydeTor.Abstractions.Billing;

/// <summary>Current workspace plan, without depending on the hosted database.</summary>
public interface IWorkspacePlanReader
{
    Task<string> GetPlanCodeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the workspace may START new paid work. It is an admission
    /// gate, not a cap. Defaults to true so hosts and tests without a payment
    /// ledger are unchanged.
    /// </summary>
    Task<bool> CanStartPaidWorkAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);
}
