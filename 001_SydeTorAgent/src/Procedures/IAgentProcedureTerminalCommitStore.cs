/*
 * Commits a procedure turn's terminal result in stages. StageAsync returns a lease or null, and
 * CommitAsync takes that lease together with the same thread, turn, event and completion.
 * ReadCommittedAsync reads an existing commit for those same keys.
 */
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Procedures;

public interface IAgentProcedureTerminalCommitStore
{
    Task<AgentProcedureTerminalStageLease?> StageAsync(
        AgentProcedureContext context,
        System.Guid presentationProfileId,
        string inputText,
        string threadId,
        System.Guid turnId,
        string eventId,
        TurnCompleted completion,
        CancellationToken ct = default);
    /// <summary>
    /// refreshAuthority is a callback that the store can invoke with a token to fetch current
    /// authority, so the commit is not limited to authority captured at staging.
    /// </summary>
    Task<AgentProcedureTerminalCommitResult> CommitAsync(
        string threadId,
        System.Guid turnId,
        string eventId,
        TurnCompleted completion,
        AgentProcedureTerminalStageLease lease,
        System.Func<CancellationToken, Task<AgentProcedureCurrentAuthority>> refreshAuthority,
        CancellationToken ct = default);
    Task<AgentProcedureTerminalCommitResult> ReadCommittedAsync(
        string threadId,
        System.Guid turnId,
        string eventId,
        TurnCompleted completion,
        CancellationToken ct = default);
}
