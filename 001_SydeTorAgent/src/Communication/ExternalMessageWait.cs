using System.Linq;

namespace SydeTor.Agent.Communication;

public sealed record ExternalMessageWaitCriteria(
    Guid AccountId,
    string Sender,
    DateTimeOffset SinceUtc,
    DateTimeOffset DeadlineUtc,
    string? SubjectContains = null,
    string? ThreadKey = null);

public sealed record ExternalMessageEvidence(
    Guid AccountId,
    Guid MessageId,
    string Sender,
    DateTimeOffset ReceivedAtUtc,
    string Subject,
    string ThreadKey);

public sealed record ExternalMessageProbe(
    IReadOnlyList<ExternalMessageEvidence> Messages,
    bool Complete = true);

public sealed record ExternalMessageWaitResult(
    string Status,
    ExternalMessageWaitCriteria Criteria,
    IReadOnlyList<ExternalMessageEvidence> Messages,
    bool Complete);

public static class ExternalMessageWait
{
    public static async Task<ExternalMessageWaitResult> RunAsync(
        ExternalMessageWaitCriteria criteria,
        Func<CancellationToken, Task<ExternalMessageProbe>> probe,
        TimeSpan wait,
        CancellationToken ct = default,
        TimeProvider? timeProvider = null)
    {
        if (criteria.AccountId == Guid.Empty
            || string.IsNullOrWhiteSpace(criteria.Sender)
            || criteria.DeadlineUtc <= criteria.SinceUtc)
        {
            throw new ArgumentException("An account, exact sender and increasing UTC time window are required.");
        }
        // Keep each call short enough for a model/tool timeout. A runtime owning longer patience
        // must checkpoint and reregister the predicate instead of holding this prompt turn open.
        if (wait < TimeSpan.Zero || wait > TimeSpan.FromSeconds(25)) throw new ArgumentOutOfRangeException(nameof(wait));
        var time = timeProvider ?? TimeProvider.System;
        var started = time.GetTimestamp();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var probeResult = await probe(ct).ConfigureAwait(false);
            var matches = probeResult.Messages
                .Where(message => message.AccountId == criteria.AccountId
                    && string.Equals(message.Sender, criteria.Sender, StringComparison.OrdinalIgnoreCase)
                    && message.ReceivedAtUtc >= criteria.SinceUtc
                    && message.ReceivedAtUtc <= criteria.DeadlineUtc
                    && (string.IsNullOrEmpty(criteria.SubjectContains)
                        || message.Subject?.Contains(criteria.SubjectContains, StringComparison.OrdinalIgnoreCase) == true)
                    && (string.IsNullOrEmpty(criteria.ThreadKey) || message.ThreadKey == criteria.ThreadKey))
                .DistinctBy(message => message.MessageId)
                .ToArray();
            if (matches.Length > 0)
            {
                return new ExternalMessageWaitResult("matched", criteria, matches, probeResult.Complete);
            }

            // No match can prove a negative while the connector run was partial. Surface an explicit
            // ingestion fault rather than letting the runtime mistake the limitation for an expired goal.
            if (!probeResult.Complete)
            {
                return new ExternalMessageWaitResult("incomplete", criteria, Array.Empty<ExternalMessageEvidence>(), false);
            }

            var remaining = criteria.DeadlineUtc - time.GetUtcNow();
            if (remaining <= TimeSpan.Zero)
            {
                return new ExternalMessageWaitResult("expired", criteria, Array.Empty<ExternalMessageEvidence>(), true);
            }

            // The caller owns patience across these bounded calls. Model/tool timeouts are milliseconds to minutes,
            // so a deadline days or months away must not be interpreted as "stop checking".
            var waitRemaining = wait - time.GetElapsedTime(started);
            if (waitRemaining <= TimeSpan.Zero)
            {
                return new ExternalMessageWaitResult("waiting", criteria, Array.Empty<ExternalMessageEvidence>(), true);
            }

            await Task.Delay(new[] { remaining, waitRemaining, TimeSpan.FromSeconds(2) }.Min(), time, ct).ConfigureAwait(false);
        }
    }
}
