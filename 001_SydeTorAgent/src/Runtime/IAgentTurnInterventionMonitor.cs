/*
 * Monitor for unrecorded prompt insertions: capture a marker before an observation slice, then ask
 * with that marker whether an intervention was observed.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Routing;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.Tools;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Observes an unrecorded prompt insertion between dispatched observation slices.
/// A marker is process-local and must not follow a profile, thread or instance.
/// </summary>
public interface IAgentTurnInterventionMonitor
{
    long CaptureMarker();
    bool WasInterventionObserved(long marker);
}
