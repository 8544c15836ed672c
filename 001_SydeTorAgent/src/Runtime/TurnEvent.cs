namespace SydeTor.Agent.Runtime;

/// <summary>Semantic history rows produced by the canonical turn executor. These supplement chat content, not replace it.</summary>
public abstract record TurnEvent(string TurnId);

/// <summary>Harness-owned turn start with the resolved profile identity.</summary>
public sealed record TurnStarted(string TurnId, Guid ProfileId, string ProfileName) : TurnEvent(TurnId)
{
    /// <summary>
    /// Stays null unless set in an object initializer; it is separate from the string TurnId
    /// carried by the base record.
    /// </summary>
    public Guid? ConversationTurnId { get; init; }
}

/// <summary>Harness-supplied resource accounting.</summary>
public sealed record TurnUsageReported(string TurnId, string Provider, string Model, long InputTokens, long OutputTokens, long CachedInputTokens = 0, decimal? CostUsd = null)
    : TurnEvent(TurnId)
{ public bool Estimated { get; init; } }
