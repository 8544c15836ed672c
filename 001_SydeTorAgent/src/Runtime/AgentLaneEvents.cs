/*
 * Records reported on a turn's event stream to describe lane routing: a chosen lane with its
 * attempt number, a hand-off, a skipped lane, running out of lanes, and short notices. Each
 * carries the turn id through the TurnEvent base.
 */
using SydeTor.Agent.Routing;

namespace SydeTor.Agent.Runtime;

/// <summary>Lane selection/hand-off/outcome events (ADR A36).</summary>
public sealed record AgentLaneSelected(string TurnId, AgentLane Lane, int Attempt) : TurnEvent(TurnId);

/// <summary>A hand-off between lanes with the outcome of the lane left behind.</summary>
public sealed record AgentLaneHandOff(string TurnId, AgentLane From, AgentLane To, string Reason,
    AgentLaneOutcomeKind Outcome = AgentLaneOutcomeKind.Failed) : TurnEvent(TurnId);

/// <summary>
/// Unlike a hand-off, this names a single lane and a reason, with no outcome kind.
/// </summary>
public sealed record AgentLaneSkipped(string TurnId, AgentLane Lane, string Reason) : TurnEvent(TurnId);

/// <summary>
/// Names no lane, only a reason, so it describes the turn as a whole rather than any one lane.
/// </summary>
public sealed record AgentLanesExhausted(string TurnId, string Reason) : TurnEvent(TurnId);

/// <summary>
/// Transient user-visible lane activity. This records route intent without
/// pretending a remote request has started or finished (A36.12/A36.14).
/// </summary>
public sealed record AgentLaneNotice(string TurnId, string Lane, string Message, string? Details = null)
    : TurnEvent(TurnId);
