/*
 * Versioned storage of learned routine histories per procedure key, with revisions moving through
 * staged, active, superseded, rejected and adopted states.
 */
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Learning;

public enum AgentRoutineLearningRevisionState { Staged, Active, Superseded, Rejected, Adopted }

/// <summary>
/// Profile-boundary compare-and-exchange store for learned agent routines.
/// </summary>
public interface IAgentRoutineLearningStore
{
    Task<AgentRoutineLearningHistory> GetAsync(
        AgentProcedureKey key,
        CancellationToken ct = default);

    /// <summary>
    /// Writes the replacement only when the stored version equals expectedVersion; a false result
    /// means it changed, so reread with GetAsync before trying again.
    /// </summary>
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key,
        long expectedVersion,
        AgentRoutineLearningHistory replacement,
        CancellationToken ct = default);
}
