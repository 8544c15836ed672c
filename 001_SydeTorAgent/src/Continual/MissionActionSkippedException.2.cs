using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Signals that a mission action was skipped, so its tool call was not dispatched.
/// </summary>
public sealed class MissionActionSkippedException(string reasonCode)
    : ToolCallNotDispatchedException("SkipOutsideMission: " + reasonCode);
