/*
 * Declares the steering kinds and the statuses returned when steering a turn.
 */
using SydeTor.Agent.Knowledge;
using SydeTor.Agent.Confidentiality;

namespace SydeTor.Agent.Runtime;

public enum AgentSteeringKind
{
    TaskCorrection,
    SideQuestion
}

public enum AgentTurnSteeringStatus
{
    Accepted,
    NoActiveTurn,
    StaleExpectedTurn,
    TurnEnded,
    Rejected
}
