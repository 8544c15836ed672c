/*
 * Defines a table by its slug and a list of field definitions.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceTableSchema(
    string TableSlug,
    IReadOnlyList<AgentWorkspaceFieldDefinition> Fields);
