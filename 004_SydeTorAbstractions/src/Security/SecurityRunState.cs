using SydeTor.Abstractions.CodingTasks;

namespace SydeTor.Abstractions.Security;

/// <summary>Durable progress of a mission's security review run.</summary>
public sealed record SecurityRunState
{
    public CodingWorkspaceIdentity? Workspace { get; init; }
    public int FindingCount { get; init; }
    public bool Completed { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
