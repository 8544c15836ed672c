/*
 * Routes tools by returning the request's candidate tools unchanged, giving the reason "no-op
 * router".
 */
namespace SydeTor.Agent.Runtime;

public sealed class NoopAgentToolRouter : IAgentToolRouter
{
    public AgentToolRoutingResult Route(AgentToolRoutingRequest request)
        => AgentToolRoutingResult.Unchanged(request.CandidateTools, "no-op router");
}
