/*
 * Immutable record of one observed mission state: evidence kind, target, version digest and
 * optional account, plus optional claim IDs, timestamps and summary.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Agent.Continual;

public sealed record MissionObservedState(
    MissionEvidenceKind Kind,
    string Target,
    string VersionDigest,
    string? AccountId = null)
{
    /// <summary>
    /// Defaults to an empty array rather than null, and record equality compares this list by
    /// reference.
    /// </summary>
    public IReadOnlyList<Guid> ClaimIds { get; init; } = Array.Empty<Guid>();
    public DateTimeOffset? EffectiveAtUtc { get; init; }
    public DateTimeOffset? KnownAtUtc { get; init; }
    public string? StateSummary { get; init; }
}
