namespace SydeTor.Services.DataTransfer;

/// <summary>
/// Published by a running domain service to export and import its data.
/// </summary>
public interface IDataTransferProvider
{
    DataTransferCapability Capability { get; }
    /// <summary>
    /// The payload is opaque bytes that the same provider's ImportAsync is expected to accept.
    /// </summary>
    Task<byte[]> ExportAsync(DataTransferSelection selection, CancellationToken ct);
    Task<DataTransferApplyResult> ImportAsync(DataTransferSelection selection, byte[] payload, CancellationToken ct);
}

public interface IDataTransferReceiptStore
{
    /// <summary>
    /// Lets a caller look up an earlier result for an operation id before claiming it again.
    /// </summary>
    Task<DataTransferReceipt?> FindAsync(string operationId, CancellationToken ct);
    /// <summary>Returns false if the operationId already exists, including by another operation.</summary>
    Task<bool> ClaimAsync(DataTransferReceipt receipt, CancellationToken ct);
    /// <summary>
    /// Records the outcome of an operation that was claimed first.
    /// </summary>
    Task SaveAsync(DataTransferReceipt receipt, CancellationToken ct);
}
