#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Receives one durable per-turn telemetry record.
/// Implementations own persistence and must honor the supplied cancellation token.
/// </summary>
public interface IAgentTelemetrySink
{
    /// <summary>
    /// Persists or otherwise handles one completed turn's telemetry.
    /// </summary>
    Task RecordTurnAsync(AgentTurnTelemetry telemetry, CancellationToken ct = default);
}
