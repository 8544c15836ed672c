/*
 * Runs one agent turn and streams its turn events as an async sequence that can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

public interface IAgentTurnRunner
{
    IAsyncEnumerable<TurnEvent> RunAsync(AgentTurnRequest request, CancellationToken ct = default);
}
