namespace SydeTor.Agent.Runtime;

/// <summary>
/// Host-provided grant that lets a turn repair authorization without changing the
/// model-visible tool interface. Client JSON never supplies it.
/// </summary>
public sealed record AgentRepairAuthority(string AuthorityId);
