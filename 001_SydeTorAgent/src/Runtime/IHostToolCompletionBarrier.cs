using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Optional host contract for tools that acknowledge dispatch before their owning application has
/// finished. The direct ChatsWindow host awaits a genuine, correlated completion event; headless and
/// other hosts leave this absent and retain their existing synchronous tool result path.
/// </summary>
public interface IHostToolCompletionBarrier
{
    /// <summary>True if <paramref name="toolId"/> requires owning-host completion before result delivery.</summary>
    bool IsBarrier(string toolId);

    /// <summary>
    /// Blocks until the specific tool instance has final host state or the call's timeout elapses.
    /// </summary>
    Task<HostToolCompletionDecision> WaitAsync(string toolCallId, CancellationToken ct);
}
