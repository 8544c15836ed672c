namespace SydeTor.Services.DataTransfer;

using SydeTor.Abstractions.Transfer;

/// <summary>
/// Attempt-scoped proof that a remote caller authored one mutation. Ids are unguessable,
/// must be unique among non-preview attempts, expire, and are never disclosed by read APIs.
/// Restore-point rows intentionally hold no receipt id and cannot consume the operation.
/// </summary>
public interface IDataTransferReceiptStore
{
    /// <summary>
    /// The id is nullable because restore-point rows carry no receipt id.
    /// </summary>
    Task<DataTransferReceipt?> FindAsync(string? operationId, CancellationToken ct);
    /// <summary>False when another attempt owns the id. Attempt-time receipts fail closed.</summary>
    Task<bool> ClaimAsync(DataTransferReceipt receipt, CancellationToken ct);
    /// <summary>
    /// Unlike ClaimAsync, this returns no ownership result.
    /// </summary>
    Task SaveAsync(DataTransferReceipt receipt, CancellationToken ct);
}
