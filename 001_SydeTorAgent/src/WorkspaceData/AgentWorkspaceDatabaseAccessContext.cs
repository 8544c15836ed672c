namespace SydeTor.Agent.WorkspaceData;

/// <summary>Server-verified database memberships for the acting agent and tenant.</summary>
public sealed record AgentWorkspaceDatabaseAccessContext
{
    public required string TenantId { get; init; }
    public required string ProfileId { get; init; }
    public required string AgentId { get; init; }
    /// <summary>
    /// Defaults to empty, so an unset list reads as no memberships rather than null.
    /// </summary>
    public IReadOnlyList<AgentWorkspaceDatabaseMembership> Memberships { get; init; } =
        Array.Empty<AgentWorkspaceDatabaseMembership>();
}
