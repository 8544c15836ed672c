/*
 * Narrows a turn's tool list by passing it through each filter in sequence, so every filter sees
 * only the tools the earlier filters kept.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public static class AgentTurnToolPolicyPipeline
{
    public static async ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(
        IEnumerable<IAgentTurnToolFilter> filters,
        AgentTurnRequest request,
        AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default)
    {
        // A user restriction that withholds all tools returns an empty list before any filter
        // runs.
        if (UserToolUseRestriction.WithholdsAllTools(request))
            return [];
        foreach (IAgentTurnToolFilter filter in filters)
        {
            if (tools.Count == 0) break;
            IReadOnlyList<ToolDescriptor> admitted = await filter
                .FilterAsync(request, profile, tools, ct);
            // A null result counts as admitting nothing. Intersecting on ToolId keeps the current
            // order and drops anything a filter adds, so filters can only remove tools.
            HashSet<string> ids = (admitted ?? [])
                .Select(t => t.ToolId).ToHashSet(StringComparer.Ordinal);
            tools = tools.Where(t => ids.Contains(t.ToolId)).ToList();
        }
        return tools;
    }
}
