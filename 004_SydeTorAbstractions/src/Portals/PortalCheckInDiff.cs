/*
 * Immutable positional records where an evaluation wraps one diff; record equality compares
 * ChangedKeys by list reference, not contents.
 */
using System.Collections.Generic;

namespace SydeTor.Abstractions.Portals;

public sealed record PortalCheckInDiff(
    bool HasMaterialChange,
    string? DiffSummary,
    IReadOnlyList<string> ChangedKeys);

public sealed record PortalCheckInDeltaEvaluation(
    PortalCheckInDiff Diff,
    bool ShouldSurfaceOnToday);
