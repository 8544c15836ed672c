using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Culture;

/// <summary>
/// Resolves the current durable principal without giving the caller an account descriptor. Plugins
/// may contribute a cached non-business principal, such as a person or team, from their own account.
/// </summary>
public interface IAgentCulturePrincipalResolver
{
    /// <summary>
    /// Returns a non-nullable principal, unlike IProfileResolver.ResolveAsync.
    /// </summary>
    Task<AgentCulturePrincipal> ResolveAsync(CancellationToken ct = default);
}

/// <summary>
/// The profile is read and saved as one whole object, with no per-field update.
/// </summary>
public interface IAgentCultureStore
{
    Task<AgentCultureProfile> GetAsync(CancellationToken ct = default);
    Task SaveAsync(AgentCultureProfile profile, CancellationToken ct = default);
}
