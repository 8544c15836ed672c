using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Communication;

/// <summary>
/// Supplier address for provenance. Channel plus SourceId is unique independently
/// of account infrastructure, which remains optional because no provider-specific
/// account identity is needed to identify one Telegram chat.
/// </summary>
public sealed record GoalMessageOrigin(
    string Channel,
    string SourceId,
    string AuthorId,
    string? AccountId = null);

/// <summary>
/// A generic attachment descriptor. External channel adapters own downloading or
/// protocol mapping; the goal boundary records provenance and never reads provider tokens.
/// </summary>
public sealed record GoalMessageAttachment(
    string Id,
    string FileName,
    string LocalPath,
    string MediaType,
    long Length,
    string Sha256);

/// <summary>
/// Raised when external input violates the goal message contract.
/// </summary>
public sealed class GoalMessageRejectedException : ArgumentException
{
    public GoalMessageRejectedException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// A supplier-authored user utterance submitted to the goal-conversation boundary.
/// </summary>
public sealed record GoalMessageCommand(
    string IdempotencyKey,
    string Text,
    GoalMessageKind Kind,
    GoalMessageOrigin Origin)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GoalMessageAttachment>? Attachments { get; init; }
}
