/*
 * Kinds of mid-turn steering, and the statuses a steering request can get back.
 */
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public enum AgentSteeringKind
{
    TaskCorrection = 0,
    SideQuestion = 1,
}

public enum AgentTurnSteeringStatus
{
    Accepted,
    NoActiveTurn,
    StaleExpectedTurn,
    TurnEnded,
    Rejected,
}
