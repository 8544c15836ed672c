using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Thrown when an action is skipped for falling outside the mission's scope; the
/// message carries the <c>SkipOutsideMission: </c> prefix followed by the reason code.
/// </summary>
/// <param name="reasonCode">The reason the action was skipped.</param>
public sealed class MissionActionSkippedException(string reasonCode)
    : ToolCallNotDispatchedException("SkipOutsideMission: " + reasonCode);
