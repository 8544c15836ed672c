/*
 * Groups a tenant, profile and agent identity with a list of workspace database memberships into
 * one immutable value.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceDatabaseAccessContext
{
    public required string TenantId { get; init; }
    public required string ProfileId { get; init; }
    public required string AgentId { get; init; }
    public IReadOnlyList<AgentWorkspaceDatabaseMembership> Memberships
    {
        // Falls back to an empty list if init assigns null, so readers never get null.
        get => field ?? [];
        init;
    } = [];
}
