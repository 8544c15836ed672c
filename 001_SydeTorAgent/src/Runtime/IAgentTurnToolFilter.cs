/*
 * Filters the tools offered for a turn, given the request and a profile that may be null. It
 * returns the resulting list as a ValueTask, so it can complete synchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using LlmChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;

namespace SydeTor.Agent.Runtime;

public interface IAgentTurnToolFilter
{
    ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(
        AgentTurnRequest request,
        AgentProfileSnapshot? profile,
        IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default);
}
