namespace SydeTor.Agent.WorkspaceData;

/// <summary>A display-safe owner-qualified workspace database handle.</summary>
public sealed record AgentWorkspaceDatabaseHandle(
    string OwnerAgentId,
    string DatabaseSlug);
