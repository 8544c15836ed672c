namespace SydeTor.Agent.Runtime;

/// <summary>
/// Emitted when a participant accepts a control-channel steering message and
/// appends a durable audit event for later ledger persistence.
/// </summary>
public sealed record TurnSteeringAccepted(
    string TurnId,
    string SteeringId,
    string Message) : TurnEvent(TurnId)
{
    /// <summary>
    /// Optional and init-only like the members below; left unset they stay null, and record
    /// equality still compares them.
    /// </summary>
    public Guid? ProfileId { get; init; }

    public AgentTurnSteeringRequest? Request { get; init; }

    /// <summary>
    /// Unlike the nullable members, an unset Sequence reads as 0 rather than as missing.
    /// </summary>
    public long Sequence { get; init; }

    public int? ConstraintRevision { get; init; }
}

/// <summary>
/// Emitted when provider-native steering changes state (for example, a later
/// response supersedes the generator this steering was sent to).
/// </summary>
public sealed record TurnSteeringDeliveryChanged(
    string TurnId,
    string SteeringId,
    string Status,
    string? ProviderSteeringId = null,
    string? ResponseId = null,
    string? Reason = null) : TurnEvent(TurnId);

/// <summary>
/// Emitted after a participant folds accepted steering into its prompt inputs.
/// This preserves the boundary visible in the run log; a prompt construction
/// alone does not prove the provider accepted every input item.
/// </summary>
public sealed record TurnSteeringApplied(
    string TurnId,
    string SteeringId) : TurnEvent(TurnId);
