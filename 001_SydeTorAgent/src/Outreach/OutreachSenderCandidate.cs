namespace SydeTor.Agent.Outreach;

/// <summary>
/// Snapshot of inbox state needed to pick a sender for a cold outreach
/// email.
/// </summary>
public sealed record OutreachSenderCandidate(
    Guid InboxId,
    string EmailAddress,
    string Domain,
    bool IsEnabled,
    bool IsAuthenticated,
    bool DomainReadyForColdSend,
    bool IsCircuitBroken,
    int SentToday,
    int EffectiveDailyColdLimit,
    DateTimeOffset? LastSentAtUtc);
