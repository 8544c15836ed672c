/*
 * Plain data shapes for a status query and its answer. The request says how many recent decisions
 * to include. The result bundles the routing policy, providers, routes, the current profile route,
 * recent audit summaries and warnings.
 */
namespace SydeTor.Agent.Catalog;

public sealed class CoreScoutStatusRequest
{
    /// <summary>
    /// Defaults to ten when the caller sets nothing, and no range check is made here.
    /// </summary>
    public int RecentDecisions { get; set; } = 10;
}

public sealed class CoreScoutStatusResult
{
    public CoreScoutPolicy Policy { get; init; } = null!;
    public bool HostControlsAvailable { get; init; }
    /// <summary>
    /// Nullable, so a result can leave this unreported instead of claiming false.
    /// </summary>
    public bool? AutoManageEnabled { get; init; }
    public string HostControlAvailability { get; init; } = "Host-specific controls are unavailable.";
    public List<CoreScoutProvider> Providers { get; init; } = [];
    public List<CoreScoutRoute> Routes { get; init; } = [];
    public CoreScoutCurrentProfileRoute? CurrentProfileRoute { get; init; }
    public List<CoreScoutAuditSummary> Recent { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
}

public sealed record CoreScoutProvider(
    string Provider,
    string DefaultModel,
    bool Enabled,
    bool Local,
    bool HealthDisabled,
    string? Error);

public sealed record CoreScoutRoute(
    string FunctionType,
    string Provider,
    string Model,
    string FallbackProvider,
    string FallbackModel,
    bool Enabled,
    bool UserPinned,
    bool FixedCompatibilityPin = false);

public sealed record CoreScoutCurrentProfileRoute(
    string ProfileName,
    string Provider,
    string Model,
    string Mode);
