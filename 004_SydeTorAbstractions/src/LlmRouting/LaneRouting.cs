/*
 * Immutable records carry model routing data: the models reported as available, a request stating
 * what a work lane needs, and the candidates offered, each with a reason. They hold no logic.
 * Callers build the first two with object initializers and the candidate with its positional
 * constructor.
 */
using System.Text.Json;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Provider-neutral availability input. Infrastructure owns discovery.</summary>
public sealed record LaneAvailableModel
{
    /// <summary>
    /// Required members, so an initializer that omits Provider or Model does not compile.
    /// </summary>
    public required string Provider { get; init; }
    public required string Model { get; init; }
    public string RouteKind { get; init; } = "";
    public bool IsEnabled { get; init; }
    public bool IsAuthenticated { get; init; }
    public bool IsInCooldown { get; init; }
    public bool IsLocal { get; init; }
    public bool IsLanNode { get; init; }
    public bool IsActiveLocalDefault { get; init; }
    /// <summary>
    /// Nullable, so a capability can be left unstated instead of reported as false; the same holds
    /// for the context, latency and memory fields below.
    /// </summary>
    public bool? SupportsTools { get; init; }
    public bool? SupportsVision { get; init; }
    public int? MaxContextTokens { get; init; }
    public double? ObservedLatencyMs { get; init; }
    /// <summary>
    /// Not nullable, so an unset count reads as 0.
    /// </summary>
    public int InFlightCount { get; init; }
    public int? AvailableMemoryGb { get; init; }
    public string? ProviderBlockDetail { get; init; }
}

/// <summary>One explainable route option.</summary>
public sealed record LaneRouteCandidate(
    string Provider,
    string Model,
    string RouteKind,
    LlmModelTier Tier,
    string Reason,
    IReadOnlyDictionary<string, JsonElement>? Settings = null);

public sealed record LaneRouteSelectionRequest
{
    public required LlmWorkLane Lane { get; init; }
    public LlmLaneRouteOverride? ExplicitOverride { get; init; }
    /// <summary>True when <see cref="ExplicitOverride"/> is still a direct user chat pick. False for per-event radio / app rows (must run DeG before expanding to a profile list).</summary>
    public bool ExplicitOverrideIsUserChatPick { get; init; }
    public LlmPrivacyClass PrivacyClass { get; init; }
    public bool RequiresTools { get; init; }
    public bool RequiresVision { get; init; }
    public int? MinimumContextTokens { get; init; }
    public bool RequireFrontier { get; init; }
    public bool AllowDegradedOnce { get; init; }
    public bool OnBatteryPower { get; init; }
    /// <summary>
    /// Defaults to 3 when not set; nothing here rejects zero or negative values.
    /// </summary>
    public int MaxCandidates { get; init; } = 3;
}
