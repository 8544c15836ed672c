/*
 * Holds a de-duplicated set of excluded tool ids and merges it after another list, removing
 * ordinal duplicates and treating null as empty.
 */
namespace SydeTor.Agent.Runtime;

public sealed class AgentHostToolExclusions
{
    public AgentHostToolExclusions(IEnumerable<string> toolIds) =>
        ToolIds = toolIds.Distinct(StringComparer.Ordinal).ToArray();

    public IReadOnlyCollection<string> ToolIds { get; }

    public IReadOnlyCollection<string> Combine(IReadOnlyCollection<string>? existing) =>
        (existing ?? Array.Empty<string>()).Concat(ToolIds).Distinct(StringComparer.Ordinal).ToArray();
}
