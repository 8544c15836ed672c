/*
 * Declares the culture principal kinds and an asynchronous resolver that returns one principal.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace SydeTor.Agent.Culture;

public enum AgentCulturePrincipalKind { Person, Company, Team }
public interface IAgentCulturePrincipalResolver
{
    Task<AgentCulturePrincipal> ResolveAsync(CancellationToken ct = default);
}
