using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Runs an app's agent loop.
/// </summary>
public interface IVibeAgentRunner
{
    /// <param name="allowUnfinished">True for interactive runs started by the user.</param>
    /// <param name="agentId">The agent to run.</param>
    Task<VibeAgentRunResult> RunAsync(string appId, string agentId, string? extraInstruction = null,
        bool allowUnfinished = false, CancellationToken ct = default);
}
