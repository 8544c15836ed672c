/*
 * Pairs an agent profile snapshot with its resolved tool descriptors.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public sealed record ResolvedProfile(
    AgentProfileSnapshot Snapshot,
    IReadOnlyList<ToolDescriptor> Tools);
