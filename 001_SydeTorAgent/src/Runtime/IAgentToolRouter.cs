/*
 * Synchronously routes a tool request to a routing result.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

public interface IAgentToolRouter
{
    AgentToolRoutingResult Route(AgentToolRoutingRequest request);
}
