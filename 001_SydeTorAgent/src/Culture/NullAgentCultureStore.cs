namespace SydeTor.Agent.Culture;

/// <summary>Default store until the host supplies its profile store: always empty, and saving is refused.</summary>
public sealed class NullAgentCultureStore : IAgentCultureStore
{
    public Task<AgentCultureProfile> GetAsync(CancellationToken ct = default) => Task.FromResult(AgentCultureProfile.Empty);

    public Task SaveAsync(AgentCultureProfile profile, CancellationToken ct = default)
        => throw new NotSupportedException("No culture profile store is configured.");
}
