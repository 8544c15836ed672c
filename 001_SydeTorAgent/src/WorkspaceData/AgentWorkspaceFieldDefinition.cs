/*
 * Describes one named, typed field, which is optional unless Required is passed as true.
 */
namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceFieldDefinition(
    string Name,
    AgentWorkspaceFieldType Type,
    bool Required = false);
