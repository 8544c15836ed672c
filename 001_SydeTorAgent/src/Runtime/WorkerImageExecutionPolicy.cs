/*
 * Holds the host-supplied limits for one image-generation worker run: identifiers, provider and
 * model, a daily USD budget with a per-call reservation, and image size and aspect-ratio limits.
 * Validate checks all fields in one combined condition and throws a single
 * InvalidOperationException that does not say which field failed, so callers should validate
 * before using any value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SydeTor.Agent.Runtime;

public sealed record WorkerImageExecutionPolicy
{
    public int SchemaVersion { get; init; } = 1;
    public required Guid WorkspaceId { get; init; }
    public required Guid CycleId { get; init; }
    public required Guid EmployeeId { get; init; }
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public required Guid BudgetProfileId { get; init; }
    public required Guid BudgetOwnerMissionId { get; init; }
    public required string BudgetReference { get; init; }
    public required string BudgetUtcDate { get; init; }
    public required decimal DailyCloudLimitUsd { get; init; }
    public required decimal PerCallReservationUsd { get; init; }
    public required string PriceVersion { get; init; }
    /// <summary>
    /// 12_582_912 is 12 × 1024 × 1024 bytes (12 MiB), and Validate rejects larger values, so this
    /// default is also the ceiling.
    /// </summary>
    public int MaximumImageBytes { get; init; } = 12_582_912;
    /// <summary>
    /// A caller-supplied list must hold 1 to 7 distinct entries, each one of the seven ratios
    /// Validate accepts.
    /// </summary>
    public IReadOnlyList<string> AllowedAspectRatios { get; init; } = ["16:9"];

    public void Validate()
    {
        // With a daily limit of 5 and a reservation of 0.25 the budget check passes, while a
        // reservation of 6 fails. The date must match yyyy-MM-dd exactly, so a single-digit month
        // without a leading zero is rejected. The null check must come before Count and the LINQ
        // calls, because || short-circuits and would otherwise dereference null.
        if (SchemaVersion != 1
            || WorkspaceId == Guid.Empty
            || CycleId == Guid.Empty
            || EmployeeId == Guid.Empty
            || BudgetProfileId == Guid.Empty
            || BudgetOwnerMissionId == Guid.Empty
            || string.IsNullOrWhiteSpace(Provider)
            || Provider.Length > 120
            || string.IsNullOrWhiteSpace(Model)
            || Model.Length > 300
            || string.IsNullOrWhiteSpace(BudgetReference)
            || BudgetReference.Length > 300
            || !DateOnly.TryParseExact(BudgetUtcDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || DailyCloudLimitUsd <= 0
            || PerCallReservationUsd <= 0
            || PerCallReservationUsd > DailyCloudLimitUsd
            || string.IsNullOrWhiteSpace(PriceVersion)
            || PriceVersion.Length > 300
            || MaximumImageBytes is < 1 or > 12_582_912
            || AllowedAspectRatios is null
            || AllowedAspectRatios.Count is < 1 or > 7
            || AllowedAspectRatios.Distinct(StringComparer.Ordinal).Count() != AllowedAspectRatios.Count
            || AllowedAspectRatios.Any(static a => a is not ("1:1" or "4:3" or "3:4" or "3:2" or "2:3" or "16:9" or "9:16")))
        {
            throw new InvalidOperationException("The host image execution policy is invalid.");
        }
    }
}
