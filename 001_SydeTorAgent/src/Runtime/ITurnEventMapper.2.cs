using SydeTor.Agent.ToolUseEngine;
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Converts raw engine events into higher-level <see cref="TurnEvent"/> instances.
/// </summary>
public interface ITurnEventMapper
{
    /// <summary>
    /// Translates one engine event into zero or more <see cref="TurnEvent"/> instances.
    /// </summary>
    IEnumerable<TurnEvent> Map(AgentChatEvent engineEvent, TurnMappingContext context);
}
