/*
 * Pairs an agent profile snapshot with the tool descriptors resolved for it.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public sealed record ResolvedProfile(
    AgentProfileSnapshot Snapshot,
    IReadOnlyList<ToolDescriptor> Tools);
