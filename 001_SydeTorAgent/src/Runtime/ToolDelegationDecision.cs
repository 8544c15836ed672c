namespace SydeTor.Agent.Runtime;

/// <summary>Outcome of the agent executor's inbound IAgentTools consult.</summary>
public sealed record ToolDelegationDecision(bool Allowed, string Authority, string Reason);
