/*
 * Holds one row condition: a field name, an operator and a raw JSON value to compare against.
 */
using System.Text.Json;

namespace SydeTor.Agent.WorkspaceData;

public sealed record AgentWorkspaceRowFilter(
    string FieldName,
    AgentWorkspaceFilterOperator Operator,
    JsonElement Value);
