/*
 * Sink that asynchronously records telemetry for one agent turn; the call can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

public interface IAgentTelemetrySink
{
    Task RecordTurnAsync(AgentTurnTelemetry telemetry, CancellationToken ct = default);
}
