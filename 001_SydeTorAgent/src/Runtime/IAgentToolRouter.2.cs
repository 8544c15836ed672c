#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Selects the tool subset to expose to the model for a given user turn.
/// Implementations can use semantic search, vector similarity, keyword matching,
/// or any other retrieval strategy.
/// </summary>
public interface IAgentToolRouter
{
    /// <summary>
    /// Computes the relevant tools and prompt-token budget estimate for the turn.
    /// </summary>
    AgentToolRoutingResult Route(AgentToolRoutingRequest request);
}
