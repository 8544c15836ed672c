/*
 * Pairs a database handle with its visibility and creation timestamp.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceDatabaseInfo(
    AgentWorkspaceDatabaseHandle Handle,
    AgentWorkspaceDatabaseVisibility Visibility,
    DateTimeOffset CreatedAtUtc);
