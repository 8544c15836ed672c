/*
 * Contracts for resolving whose agent culture applies (a person, company or team) and for loading
 * and saving that culture profile.
 */
namespace SydeTor.Agent.Culture;

public enum AgentCulturePrincipalKind { Person, Company, Team }

public interface IAgentCulturePrincipalResolver
{
    Task<AgentCulturePrincipal> ResolveAsync(CancellationToken ct = default);
}

public interface IAgentCultureStore
{
    Task<AgentCultureProfile> GetAsync(CancellationToken ct = default);
    Task SaveAsync(AgentCultureProfile profile, CancellationToken ct = default);
}
