namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Provider continuation state recorded beside a working context (for example a native
/// compaction's response id). It is a hint for the same route only; Empty means none.
/// </summary>
public sealed record WorkingContextProviderState
{
    public static WorkingContextProviderState Empty { get; } = new();

    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string? Endpoint { get; init; }
    public string? CredentialReference { get; init; }
    public string? Mode { get; init; }
    public string? RequestLineage { get; init; }
    public string? ResponseId { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public bool ServerStored { get; init; }
}
