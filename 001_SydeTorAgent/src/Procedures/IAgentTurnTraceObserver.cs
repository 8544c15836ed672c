/*
 * Receives one trace per completed turn through a synchronous call. The type is declared in the
 * Procedures namespace, so callers import that namespace.
 */
using SydeTor.Agent.Learning;
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Exact-value diagnostic evidence produced while the runtime still has the
/// terminal result, proof context and learning input. The caller supplies the
/// single endpoint-neutral identity; the runtime never invents a product that
/// could pair the same redacted conversation with another workspace's proofs.
/// </summary>
public interface IAgentTurnTraceObserver
{
    void RecordCompletedTurn(AgentTurnTrace trace);
}
