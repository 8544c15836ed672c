/*
 * Carries one error message as an agent chat event.
 */
namespace SydeTor.Agent.ToolUseEngine
{
    public sealed record ErroredEvent(string Message) : AgentChatEvent;
}
