using SydeTor.Agent.InstructionChat;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Consults an agent about its instruction.
/// </summary>
public interface IVibeAgentInstructionChat
{
    /// <summary>Asks the agent about its instruction.</summary>
    Task<VibeAgentChatResult> AskAsync(
        string appId,
        string agentId,
        string message,
        IReadOnlyList<InstructionChatMessage> history,
        CancellationToken ct = default);

    /// <summary>Applies a changed instruction to the agent.</summary>
    Task<bool> ApplyAsync(
        string appId,
        string agentId,
        string newInstruction,
        CancellationToken ct = default);
}
