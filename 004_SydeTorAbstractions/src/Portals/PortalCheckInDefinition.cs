/*
 * Holds one recurring site check as an immutable record: the portal account and target it reads,
 * what it looks for, when it may run and how changes are reported. By default a new check runs
 * weekly, is enabled and read-only, and starts at version 1.
 */
namespace SydeTor.Abstractions.Portals;

/// <summary>Durable safe definition for a recurring target-site read check.</summary>
public sealed record PortalCheckInDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid PortalAccountId { get; init; }
    public string Name { get; init; } = "";
    public string TargetUrlOrRoute { get; init; } = "";
    public string ReadGoalDescription { get; init; } = "";
    public PortalCheckInSchedule Schedule { get; init; } = PortalCheckInSchedule.Weekly;
    /// <summary>
    /// The default quiet window of 22 to 7 spans midnight, so the start hour is later than the end
    /// hour.
    /// </summary>
    public int? QuietHoursStartLocalHour { get; init; } = 22;
    public int? QuietHoursEndLocalHour { get; init; } = 7;
    public int JitterMinutes { get; init; } = 15;
    public PortalCheckInTransport Transport { get; init; } = PortalCheckInTransport.LearnedBrowserProcedure;
    public string? OAuthConnectorId { get; init; }
    public PortalCheckInDeltaPolicy DeltaPolicy { get; init; } = PortalCheckInDeltaPolicy.StateChange;
    public string? ThresholdRuleJson { get; init; }
    public bool ReadOnly { get; init; } = true;
    public bool IsEnabled { get; init; } = true;
    public DateTime? LastRunUtc { get; init; }
    public DateTime? NextRunAfterUtc { get; init; }
    public long Version { get; init; } = 1;
    /// <summary>
    /// Initializers run only when the record is constructed, and a with-copy keeps both timestamps,
    /// so UpdatedAtUtc must be set explicitly on each change.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime? DeletedAtUtc { get; init; }
}
