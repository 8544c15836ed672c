/*
 * Roles are bit flags and combine; None is zero.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Catalog;

[Flags]
public enum ToolEngineRoles
{
    None = 0,
    StrategyRecovery = 1 << 0,
    ToolDiscovery = 1 << 1,
    ServiceGateway = 1 << 2,
    SourcePackBuilder = 1 << 3
}
