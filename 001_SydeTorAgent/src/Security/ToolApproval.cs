using SydeTor.Skills.Models;

namespace SydeTor.Agent.Security;

/// <summary>
/// Approval requirement for one LLM-visible tool invocation.
/// </summary>
public sealed record ToolApproval
{
    /// <summary>Permission required before the tool executes.</summary>
    public required SkillPermission Permission { get; init; }

    /// <summary>Human-readable permission name.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Optional safe summary for approval prompts. True secrets must never be returned.</summary>
    public Func<object?, string?>? Summarize { get; init; }
}
