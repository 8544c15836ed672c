/*
 * Keeps routine learning history per procedure key. CompareExchangeAsync takes the version the
 * caller last read and returns a bool telling whether the replacement was accepted.
 */
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Learning;

public interface IAgentRoutineLearningStore
{
    Task<AgentRoutineLearningHistory?> GetAsync(AgentProcedureKey key, CancellationToken ct = default);
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key,
        long expectedVersion,
        AgentRoutineLearningHistory replacement,
        CancellationToken ct = default);
}
