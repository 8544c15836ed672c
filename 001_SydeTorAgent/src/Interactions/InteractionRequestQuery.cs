namespace SydeTor.Agent.Interactions;

/// <summary>Filters interaction requests.</summary>
public sealed record InteractionRequestQuery(
    string? ThreadId = null,
    string? ObjectiveId = null,
    string? AgentId = null,
    InteractionRequestKind? Kind = null,
    bool? IsBlocking = null);
