using SydeTor.Abstractions.Transfer;

namespace SydeTor.Services.DataTransfer;

/// <summary>One independent Backup capability over one concern's own store.</summary>
public interface IDataTransferProvider
{
    DataTransferCapability Capability { get; }
    /// <summary>
    /// Both directions take the same selection type. ExportAsync yields the byte payload shape that
    /// ImportAsync accepts.
    /// </summary>
    Task<byte[]> ExportAsync(DataTransferSelection selection, CancellationToken ct);
    Task<DataTransferApplyResult> ImportAsync(DataTransferSelection selection, byte[] payload, CancellationToken ct);
}
