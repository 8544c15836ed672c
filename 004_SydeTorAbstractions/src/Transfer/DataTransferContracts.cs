/*
 * Records a data-transfer provider exchanges: what it can move, which items a transfer covers,
 * the outcome of applying an import, and the receipt that makes an operation run at most once.
 */
namespace SydeTor.Abstractions.Transfer;

/// <summary>What one provider can export and import.</summary>
public sealed record DataTransferCapability(string Kind, string DisplayName, bool CanExport, bool CanImport);

/// <summary>The items a transfer covers; an empty list means all of the provider's items.</summary>
public sealed record DataTransferSelection(string Kind, IReadOnlyList<string> ItemIds);

/// <summary>Outcome of applying an imported payload.</summary>
public sealed record DataTransferApplyResult(bool Applied, int ItemsApplied, string? Error = null);

/// <summary>The durable record of one transfer operation, claimed before it runs.</summary>
public sealed record DataTransferReceipt(
    string OperationId,
    string Kind,
    string PayloadSha256,
    DateTimeOffset CreatedAtUtc,
    bool Completed = false,
    string? Error = null);
