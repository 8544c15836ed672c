namespace SydeTor.Agent.Culture;

/// <summary>The durable person, company or team whose culture profile applies.</summary>
public sealed record AgentCulturePrincipal(AgentCulturePrincipalKind Kind, string Id);
