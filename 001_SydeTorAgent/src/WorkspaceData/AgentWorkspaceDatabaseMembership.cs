namespace SydeTor.Agent.WorkspaceData;

/// <summary>
/// A server-admin granted database membership from the runtime's point of view.
/// </summary>
public sealed record AgentWorkspaceDatabaseMembership(
    string TenantId,
    string ProfileId,
    string OwnerAgentId,
    string DatabaseSlug,
    string MemberAgentId,
    bool CanRead,
    bool CanWrite,
    bool CanCreateShared = false);
