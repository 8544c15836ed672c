using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

public sealed record RepairAuthorityDecision(bool Allowed, string? Reason = null);

/// <summary>
/// What a turn that runs under a host <see cref="AgentRepairAuthority"/>, and not on the user's
/// own request, may activate: tools that only read, and changes the host confirmed under a coding
/// repair grant of the same authority.
/// </summary>
public static class RepairAuthorityPolicy
{
    public static RepairAuthorityDecision Evaluate(
        AgentRepairAuthority authority,
        ToolDescriptor tool,
        ToolSideEffect sideEffect,
        bool hostConfirmed,
        CodingRepairGrant? grant)
    {
        ArgumentNullException.ThrowIfNull(authority);
        if (sideEffect is ToolSideEffect.ReadOnly or ToolSideEffect.ExecutionMetadata)
            return new(true);
        if (hostConfirmed && grant is not null && string.Equals(grant.AuthorityId, authority.AuthorityId, StringComparison.Ordinal))
            return new(true);
        return new(false, $"{tool.ToolId} changes state ({sideEffect}); repair authority {authority.AuthorityId} admits only reading tools.");
    }
}
