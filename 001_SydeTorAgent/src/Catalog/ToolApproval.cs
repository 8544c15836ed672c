using SydeTor.Skills.Models;

namespace SydeTor.Agent.Catalog;

/// <summary>How a destructive tool's owner confirmation is presented: the plain-language
/// capability the agent is asking permission to use, and how to summarize each individual
/// call as text.</summary>
public sealed record ToolApproval
{
    public required SkillPermission Permission { get; init; }

    public string? DisplayName { get; init; }

    public Func<object?, string>? Summarize { get; init; }
}
