namespace SydeTor.Abstractions.Context;

/// <summary>
/// Freshness attestation for each requested-and-selected collection, together
/// with the metadata read attempts, so a consumer can tell an unread value
/// from one measured as zero.
/// </summary>
public sealed record ContextCollectionFreshnessReport(
    IReadOnlyList<ContextCollectionFreshness> Collections,
    IReadOnlyList<ContextLaneAttempt>? MetadataAttempts = null);
