/*
 * Maps one engine chat event to a sequence of turn events, using a mapping context.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public interface ITurnEventMapper
{
    IEnumerable<TurnEvent> Map(AgentChatEvent engineEvent, TurnMappingContext context);
}
