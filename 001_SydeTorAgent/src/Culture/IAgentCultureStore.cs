using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace SydeTor.Agent.Culture;

/// <summary>
/// Process-local file-owned profile. Exactly one value is appropriate for this
/// process identity; I/O, permissions, or corruption fail closed.
/// </summary>
public interface IAgentCultureStore
{
    /// <summary>
    /// One profile is read and saved as a whole.
    /// </summary>
    Task<AgentCultureProfile> GetAsync(CancellationToken ct = default);
    Task SaveAsync(AgentCultureProfile profile, CancellationToken ct = default);
}
