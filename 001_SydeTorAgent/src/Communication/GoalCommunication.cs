namespace SydeTor.Agent.Communication;

public sealed record GoalInboxMessage(
    string Id, Guid GoalId, long Sequence, GoalMessageKind Kind, string Text,
    GoalMessageOrigin Origin, DateTimeOffset CreatedUtc,
    GoalDeliveryState State, string? DeliveryId = null, string? DeliveryDetail = null)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GoalMessageAttachment>? Attachments { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? AttachmentIssue { get; init; }
}

/// <summary>A durable, user-visible response that is owned by the goal (not by any one
/// ephemeral LAN device). Stored verbatim as the reply half of the thread.</summary>
public sealed record GoalReply(
    string Id, Guid GoalId, string MessageId, long Sequence,
    string Text, GoalDeliveryState Disposition, DateTimeOffset CreatedUtc)
{
    public GoalReplyOrigin Origin { get; init; }

    /// <summary>
    /// The goal version that the writing agent had loaded when it composed this reply;
    /// <c>null</c> when no version was recorded.</summary>
    public long? ObservedGoalVersion { get; init; }
}

public sealed record GoalMessageThread(
    GoalContact Contact, IReadOnlyList<GoalInboxMessage> Messages,
    IReadOnlyList<GoalReply> Replies, long NextSequence, bool HasMore);

/// <summary>One frozen, per-(goal,conversation) unit of translated information handed to a
/// worker. <see cref="Id"/> is the idempotency key: an uncertain LAN outcome re-reads the exact
/// same snapshot and can neither lose nor duplicate a message.</summary>
public sealed record GoalDelivery(
    string Id, Guid GoalId, string ConversationId, string WorkerId,
    IReadOnlyList<GoalInboxMessage> Messages, string ContextText)
{
    public GoalInputChronology? Chronology { get; init; }
}
