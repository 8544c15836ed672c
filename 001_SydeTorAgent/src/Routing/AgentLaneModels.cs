/*
 * Describes the candidate model lanes an agent turn can run on, the ordered set that picks a
 * starting lane, and the bindable settings for fallback behaviour. AgentLane builds its route
 * string and health key from its own fields. AgentLaneSet picks a starting lane from the requested
 * name, then its DefaultLane, then the first lane. AgentLaneOptions repeats the set's defaults for
 * HandOffOnRefusal, MaxLanesPerRequest and UnavailableLaneCooldown.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Routing;

// A lane is one candidate model the agent can run a turn on. "Provider" and
// "Model" are the routing coordinates; "Name" is the lane's label.
public sealed record AgentLane(
    string Name,
    string Provider,
    string Model)
{
    public string? ReasoningEffort { get; init; }
    public string? Description { get; init; }
    public int Priority { get; init; }
    public bool PreferOnDecline { get; init; }
    public bool ReducedRefusal { get; init; }
    public bool IsExplicitPin { get; init; }
    public LlmOverrideProvenance? RouteProvenance { get; init; }
    public string? DisabledReason { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public LocalInferenceRoute? LocalInferenceRoute { get; init; }
    public string? HealthKey { get; init; }

    /// <summary>
    /// The reasoning effort is appended only when it is set: provider "p", model "m" and effort
    /// "high" give "p/m:high", while a blank or whitespace effort gives "p/m".
    /// </summary>
    public string Route => string.IsNullOrWhiteSpace(ReasoningEffort)
        ? $"{Provider}/{Model}"
        : $"{Provider}/{Model}:{ReasoningEffort}";

    /// <summary>
    /// A blank HealthKey falls back to Name, so a lane without an explicit key is tracked under its
    /// label, and lanes that share a HealthKey share one key.
    /// </summary>
    public string HealthKeyOrName => string.IsNullOrWhiteSpace(HealthKey) ? Name : HealthKey!;
}

// The ordered portfolio of lanes plus the posture the dispatcher applies.
public sealed record AgentLaneSet
{
    // The shared empty set, computed once. Treat as immutable — consumers read
    // it, never mutate.
    public static AgentLaneSet Empty { get; } = new();

    /// <summary>
    /// Defaults to an empty array rather than null. Order matters because Resolve uses index zero
    /// as its last resort.
    /// </summary>
    public IReadOnlyList<AgentLane> Lanes { get; init; } = Array.Empty<AgentLane>();
    public string? DefaultLane { get; init; }
    public bool HandOffOnRefusal { get; init; } = true;
    public int MaxLanesPerRequest { get; init; } = 6;
    public TimeSpan UnavailableLaneCooldown { get; init; } = TimeSpan.FromMinutes(10);
    public string? HealthScope { get; init; }

    // Resolve a lane name, case-insensitively. Returns null when unknown so the
    // caller can fall back rather than guess.
    public AgentLane? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only the requested name is trimmed, not the stored lane names. If several lanes match
        // case-insensitively, the first one in order wins.
        return Lanes.FirstOrDefault(l => string.Equals(l.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // The lane a turn should start on: explicit request wins, then the
    // configured default, then positional first.
    public AgentLane? Resolve(string? name = null)
    {
        if (Lanes.Count == 0) return null;
        // A non-blank name that matches no lane returns null here rather than falling back to the
        // default, so an unknown explicit request reaches the caller as null.
        if (!string.IsNullOrWhiteSpace(name)) return Find(name);
        // A missing or unknown DefaultLane falls through to the first lane; the count check above
        // guarantees that Lanes[0] exists.
        return Find(DefaultLane) ?? Lanes[0];
    }
}

// App-config section "AgentLanes".
public sealed class AgentLaneOptions
{
    public const string SectionName = "AgentLanes";

    public bool HandOffOnRefusal { get; set; } = true;

    public int MaxLanesPerRequest { get; set; } = 6;

    public TimeSpan UnavailableLaneCooldown { get; set; } = TimeSpan.FromMinutes(10);

    public int MaxScoutLanes { get; set; } = 4;

    public bool EnableProviderFallbackDiscovery { get; set; } = true;

    public int StuckAfterBlockedCalls { get; set; } = 2;

    public int LaunchDeclinedMaxRetries { get; set; } = 2;

    public TimeSpan LaunchDeclinedRetryDelay { get; set; } = TimeSpan.FromMilliseconds(1500);

    public TimeSpan InteractiveScoutTimeout { get; set; } = TimeSpan.FromSeconds(12);
}
