/*
 * Resolves a turn request to the root path of its workspace.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

public interface IAgentTurnWorkspaceResolver
{
    ValueTask<string> ResolveWorkspaceRootAsync(
        AgentTurnRequest request,
        CancellationToken ct = default);
}
