/*
 * Display states for a tool call; Succeeded is an alias for Completed (1).
 */
namespace SydeTor.Agent.Runtime;

public enum ToolCallPresentationState
{
    Unknown = 0,
    Completed = 1,
    Succeeded = Completed,
    Failed = 2,
}
