using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.AppControl;

/// <summary>A blocked AppControl approval with its interaction, operation and grant ids.</summary>
public sealed record AppControlApprovalPending(
    string InteractionId,
    Guid OperationId,
    Guid GrantId,
    AppControlApprovalDigest Digest,
    IReadOnlyList<InteractionChoice> Choices);
