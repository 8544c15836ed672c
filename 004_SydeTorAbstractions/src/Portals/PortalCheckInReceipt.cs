/*
 * Immutable record of one portal check-in run, filled in through object initializers; unset Id and
 * ExecutedAtUtc get a fresh Guid and the current UTC time.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Abstractions.Portals;

public sealed record PortalCheckInReceipt
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid CheckInId { get; init; }
    public Guid PortalAccountId { get; init; }
    /// <summary>
    /// Defaults to when the record is built, not when the run happened, unless set.
    /// </summary>
    public DateTime ExecutedAtUtc { get; init; } = DateTime.UtcNow;

    public PortalCheckInOutcome Outcome { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so readers can enumerate it without a null check unless
    /// null is assigned.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtractedFacts { get; init; } = new Dictionary<string, string>();

    public string? DiffSummary { get; init; }
    public string? TextExcerpt { get; init; }
    public string? ScreenshotPath { get; init; }
    public string? SourceUrl { get; init; }
    public string? FailureOrBarrierReason { get; init; }

    public bool HasMaterialChange { get; init; }
    public bool ShouldSurfaceOnToday { get; init; }
    public bool UsedLlm { get; init; }
    public int ProcedureRevision { get; init; }
}
