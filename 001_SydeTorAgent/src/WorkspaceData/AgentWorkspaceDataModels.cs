using System.Text.Json;
using SydeTor.Agent.Routing;

namespace SydeTor.Agent.WorkspaceData;

/// <summary>
/// Private is the zero default.
/// </summary>
public enum AgentWorkspaceDatabaseVisibility
{
    /// <summary>Exactly one authenticated agent principal can access it.</summary>
    Private,
    /// <summary>Configured viewer and collaborator agent principals can access it.</summary>
    Shared
}

/// <summary>
/// Text is the zero default type.
/// </summary>
public enum AgentWorkspaceFieldType
{
    Text,
    Integer,
    Decimal,
    Boolean,
    DateTime
}

public enum AgentWorkspaceFilterOperator
{
    Equal,
    Contains
}
