/*
 * Per-device inputs of SyncReview: each device either reports its copies of the shared root or
 * is unavailable with an error, and each copy carries its path, content hash and version vector.
 */
namespace SydeTor.Abstractions.FileSync;

/// <summary>One device's view of a shared root.</summary>
public sealed record SyncReviewDevice(
    string DeviceId,
    string DisplayName,
    bool IsAvailable,
    IReadOnlyList<SyncReviewCopy> Files,
    string? Error = null);

/// <summary>
/// One device's copy of a relative path. A copy with no hash stands for a file absent on that
/// device; its version is then empty.
/// </summary>
public sealed record SyncReviewCopy
{
    public string RelativePath { get; init; } = "";
    public string? Sha256 { get; init; }
    public IReadOnlyDictionary<string, long> Version { get; init; } = new Dictionary<string, long>();
}
