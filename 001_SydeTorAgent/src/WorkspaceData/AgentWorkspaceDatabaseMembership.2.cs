/*
 * Gives one member agent read and write flags on an owner's database; CanCreateShared defaults to
 * false.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceDatabaseMembership(
    string TenantId,
    string ProfileId,
    string OwnerAgentId,
    string DatabaseSlug,
    string MemberAgentId,
    bool CanRead,
    bool CanWrite,
    bool CanCreateShared = false);
