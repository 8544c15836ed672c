/*
 * Names a workspace database by owner agent and slug, compared by value.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceDatabaseHandle(
    string OwnerAgentId,
    string DatabaseSlug);
