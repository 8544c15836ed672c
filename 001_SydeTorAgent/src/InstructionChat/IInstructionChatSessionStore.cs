/*
 * Persists instruction-chat session state per agent key through load, save and delete, with every
 * call keyed by the same string.
 */
using System.Text.Json;
using SydeTor.Agent.Tools;

namespace SydeTor.Agent.InstructionChat;

public interface IInstructionChatSessionStore
{
    Task<InstructionChatSessionState> LoadAsync(string agentKey, CancellationToken ct = default);
    Task SaveAsync(string agentKey, InstructionChatSessionState state, CancellationToken ct = default);
    Task DeleteAsync(string agentKey, CancellationToken ct = default);
}
