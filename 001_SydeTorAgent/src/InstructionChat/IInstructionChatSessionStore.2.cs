using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// Durable working state of a refinement chat. Persisting it matters because chats outlive process
/// restarts, web-server idle shutdowns, and deploy cycles.
/// </summary>
public interface IInstructionChatSessionStore
{
    /// <summary>
    /// State is keyed only by agentKey, so one agent has one chat state. SaveAsync replaces it and
    /// DeleteAsync removes it.
    /// </summary>
    Task<InstructionChatSessionState> LoadAsync(string agentKey, CancellationToken ct = default);
    Task SaveAsync(string agentKey, InstructionChatSessionState state, CancellationToken ct = default);
    Task DeleteAsync(string agentKey, CancellationToken ct = default);
}
