/*
 * Contracts around a running turn. The runner streams turn events for a request. A filter picks
 * the tools offered for a request and profile. A router maps a routing request to a result, and an
 * authorizer decides whether a tool call may be delegated. A telemetry sink records one summary
 * per turn.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Profile;
using SydeTor.Agent.Routing;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Agent.Tools;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Resolution;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Host-controlled observability: records the coarse per-turn data both eval modes
/// can already derive (duration, rounds, tool uses, compaction, lane, outcome)
/// plus the total + per-step-category wall-clock delay (a category's delay also
/// counted into Total, never double-counted) and per-lane wall-clock spent.
///
/// This is plain counters, windows and gauges plus two narrow categorical families - never a sketch/histogram (no
/// shipped SydeTor observability library exists), never a raw path/URL/host/credential/
/// token/content/memory value (summarized only through the host's existing redacting
/// PathRedactor). UsageCollector.Snapshot stays exactly the LlmExchangeRecord fold -
/// nothing here changes router behavior.
/// </summary>
public interface IAgentTelemetrySink
{
    Task RecordTurnAsync(AgentTurnTelemetry telemetry, CancellationToken ct = default);
}

public interface IAgentTurnRunner
{
    /// <summary>
    /// Returns an async stream, so events arrive as the caller enumerates, and the caller stops
    /// them by cancelling ct or ending enumeration.
    /// </summary>
    IAsyncEnumerable<TurnEvent> RunAsync(AgentTurnRequest request, CancellationToken ct = default);
}

public interface IAgentTurnToolFilter
{
    /// <summary>
    /// Returns a new list instead of changing the one passed in; it sees the request and profile,
    /// so the filtering can depend on both.
    /// </summary>
    ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(
        AgentTurnRequest request,
        AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default);
}

public interface IAgentToolRouter
{
    /// <summary>
    /// Routing is synchronous, unlike the other contracts here, so an implementation cannot await
    /// inside Route.
    /// </summary>
    AgentToolRoutingResult Route(AgentToolRoutingRequest request);
}

public interface IAgentToolDelegationAuthorizer
{
    /// <summary>
    /// The input is typed object, so the authorizer receives the tool input in whatever shape the
    /// caller passes.
    /// </summary>
    Task<ToolDelegationDecision> AuthorizeAsync(ToolDescriptor tool, object input, CancellationToken ct);
}
