/*
 * Declares the turn contract the host calls and the narrow model seam it relies on, so turn logic
 * can run against any text-in, text-out model.
 */
using SydeTor.Memory;

namespace SydeTor.Agent;

/// <summary>
/// Runs the agent's conversational loop: loads memory, asks the model, stores memory.
/// </summary>
public interface IAgentRuntime
{
    /// <summary>
    /// Given a user message, retrieve recent memory, call the model, persist the exchange, and return the model's reply.
    /// </summary>
    Task<string> RespondAsync(
        AgentTurnRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Thin seam over the LLM so the agent's turn logic can be unit-tested without a live model.
/// </summary>
public interface IAgentChatModel
{
    /// <summary>
    /// Receives the fully composed prompt and returns the reply text.
    /// </summary>
    Task<string> GetResponseAsync(string message, CancellationToken cancellationToken = default);
}
