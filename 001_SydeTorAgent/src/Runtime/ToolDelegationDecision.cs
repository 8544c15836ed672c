namespace SydeTor.Agent.Runtime;

/// <summary>Outcome of the agent executor's inbound IAgentTools consult (#4062/#4064 §4.4).</summary>
public sealed record ToolDelegationDecision(bool Allowed, string Authority, string Reason);
