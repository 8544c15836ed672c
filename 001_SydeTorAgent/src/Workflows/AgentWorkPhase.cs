/*
 * Declares the phases an agent's work can be in.
 */
namespace SydeTor.Agent.Workflows;

public enum AgentWorkPhase
{
    Ready,
    Working,
    Checking,
    Waiting,
    DeliveryBlocked,
    Completed,
    Failed,
    Stopped
}
