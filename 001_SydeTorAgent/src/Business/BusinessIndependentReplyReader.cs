/*
 * Reads a stored reply to outgoing business mail and turns it into an observation with a
 * classified intent, or into a failure code. ReadAsync validates the scope, reads the header, body
 * and header again from the store, and after each read re-asks the caller's authority delegate, so
 * a change of authority mid-read fails the read. The body must match the header's hash, and the
 * second header must equal the first, so a reply edited between reads is rejected. Header
 * collections are copied on read so that the comparisons run on stable arrays.
 */
using SydeTor.Agent.Continual;
using SydeTor.Agent.BusinessDispatch;
using System.Net.Mail;

namespace SydeTor.Agent.Business;

public sealed record BusinessIndependentReplyRead(bool Succeeded, BusinessIndependentReplyObservation? Observation, string? FailureCode = null);

public sealed class BusinessIndependentReplyReader(IBusinessLocalReplyStore store)
{
    public async Task<BusinessIndependentReplyRead> ReadAsync(
        BusinessLocalReplyScope? scope, string? sourceMessageId,
        Func<CancellationToken, Task<bool>> currentAuthority,
        DateTimeOffset cutoff, CancellationToken ct = default)
    {
        if (scope?.OutgoingMessageIds is null) return Failed("invalid-reply-scope");
        // Copies the outgoing ids so the list that is validated here is the same one used later in
        // ValidHeader.
        scope = scope with { OutgoingMessageIds = scope.OutgoingMessageIds.ToArray() };
        if (!ValidScope(scope) || !BusinessStageResultContract.Bounded(sourceMessageId, 200))
            return Failed("invalid-reply-scope");
        if (!await currentAuthority(ct).ConfigureAwait(false)) return Failed("reply-authority-changed");
        // A header with null recipient or thread lists comes back from Freeze as null and then
        // fails ValidHeader.
        var header = Freeze(await store.ReadHeaderAsync(scope, sourceMessageId!, ct).ConfigureAwait(false));
        if (!await currentAuthority(ct).ConfigureAwait(false)) return Failed("reply-authority-changed");
        if (!ValidHeader(scope, header, sourceMessageId!, cutoff))
            return Failed("reply-source-unverified-or-out-of-scope");
        var body = await store.ReadBodyAsync(scope, header!, ct).ConfigureAwait(false);
        if (!await currentAuthority(ct).ConfigureAwait(false)) return Failed("reply-authority-changed");
        // Bodies over 10,000 characters or whitespace-only are rejected before hashing; the hash
        // must equal the header's BodySha256.
        if (string.IsNullOrWhiteSpace(body) || body.Length > 10_000
            || ContinualVerificationCandidatePolicy.Hash(body) != header!.BodySha256)
            return Failed("reply-body-drift");
        // The header is read a second time to detect changes made to the source while the body was
        // being read.
        var current = Freeze(await store.ReadHeaderAsync(scope, sourceMessageId!, ct).ConfigureAwait(false));
        if (!await currentAuthority(ct).ConfigureAwait(false)) return Failed("reply-authority-changed");
        if (!ValidHeader(scope, current, sourceMessageId!, cutoff) || !SameHeader(header!, current!))
            return Failed("reply-source-drift");
        // RemoveEmptyEntries drops blank lines, so for "\r\n  STOP \nthanks" the first line is "
        // STOP ", which becomes "stop". A line of only spaces is not dropped and trims to "",
        // which falls through to Interested.
        var line = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim().ToLowerInvariant();
        BusinessReplyIntent intent;
        // A verified delivery status report wins over any body text. NotNow needs an until time
        // after the cutoff and no more than one year past it; an until time thirteen months out
        // falls through to Interested.
        if (header!.VerifiedDeliveryStatusReport) intent = BusinessReplyIntent.BounceOrDeliveryFailure;
        else if (line is "unsubscribe" or "stop" or "remove me") intent = BusinessReplyIntent.Unsubscribe;
        else if (line == "not now" && header.ExplicitNotNowUntilUtc is { } until
            && until > cutoff && until <= cutoff.AddYears(1))
            intent = BusinessReplyIntent.NotNow;
        else intent = BusinessReplyIntent.Interested;
        // The not-now time is carried into the observation only when the intent is NotNow.
        return new(true, new(
            header.AccountId, header.SourceMessageId, header.SourceReference,
            scope.TargetMailbox, intent, body, header.SnapshotSha256,
            header.Origin, header.Archived, header.ObservedAtUtc,
            intent == BusinessReplyIntent.NotNow ? header.ExplicitNotNowUntilUtc : null));
    }
    private static BusinessIndependentReplyRead Failed(string code)
        => new(false, null, code);
    /// <summary>
    /// ToArray gives the header its own collections, so later changes to the store's lists cannot
    /// alter what is compared.
    /// </summary>
    private static BusinessLocalReplyHeader? Freeze(BusinessLocalReplyHeader? header)
        => header is null || header.RecipientMailboxes is null || header.ThreadMessageIds is null ? null
        : header with
        {
            RecipientMailboxes = header.RecipientMailboxes.ToArray(),
            ThreadMessageIds = header.ThreadMessageIds.ToArray()
        };
    /// <summary>
    /// A live scope needs one to six distinct, well-formed outgoing ids. A historical simulation
    /// scope must have none and must pass the simulated-artifact policy at its creation time.
    /// </summary>
    private static bool ValidScope(BusinessLocalReplyScope scope)
        => BusinessStageResultContract.Bounded(scope.PartitionKey, 200)
           && BusinessStageResultContract.Bounded(scope.AccountId, 200)
           && Mailbox(scope.OwnerMailbox) && Mailbox(scope.TargetMailbox)
           && (scope.HistoricalSimulation is null
               ? scope.OutgoingMessageIds is { Count: >0 and <=6 } && scope.OutgoingMessageIds.All(MessageId)
                 && scope.OutgoingMessageIds.Distinct(StringComparer.Ordinal).Count() == scope.OutgoingMessageIds.Count
               : scope.OutgoingMessageIds is { Count: 0 }
                 && BusinessHistoricalSimulatedArtifactPolicy.Valid(scope.HistoricalSimulation, scope.CreatedAtUtc));
    /// <summary>
    /// The sender must be the target mailbox unless the header is a verified delivery status
    /// report, and an automatic message is accepted only as such a report. The owner must be among
    /// 1 to 50 recipients. A live reply must carry a thread id that is one of the scope's outgoing
    /// ids, while a simulated reply has no thread ids and the same simulation as the scope.
    /// </summary>
    private static bool ValidHeader(BusinessLocalReplyScope scope, BusinessLocalReplyHeader? header,
        string id, DateTimeOffset cutoff)
        => header is not null
           && header.PartitionKey == scope.PartitionKey && header.AccountId == scope.AccountId
           && header.SourceMessageId == id && BusinessStageResultContract.Bounded(header.SourceReference, 2000)
           && !header.IsDeleted && !header.IsDraft && !header.IsSimulatedOutbound
           && header.Origin is BusinessEvidenceOrigin.SeededWorldEvent
               or BusinessEvidenceOrigin.InjectedWorldEvent
               or BusinessEvidenceOrigin.ObservedInbound
           && header.ObservedAtUtc >= scope.CreatedAtUtc && header.ObservedAtUtc <= cutoff
           && ContinualSavedReportCorrectionPolicy.IsSha256(header.SnapshotSha256)
           && ContinualSavedReportCorrectionPolicy.IsSha256(header.BodySha256)
           && (header.VerifiedDeliveryStatusReport
               || (Mailbox(header.SenderMailbox)
                   && string.Equals(header.SenderMailbox, scope.TargetMailbox, StringComparison.OrdinalIgnoreCase)))
           && (!header.IsAutomatic || header.VerifiedDeliveryStatusReport)
           && header.RecipientMailboxes is { Count: > 0 and <= 50 }
           && header.RecipientMailboxes.All(Mailbox)
           && header.RecipientMailboxes.Contains(scope.OwnerMailbox, StringComparer.OrdinalIgnoreCase)
           && (scope.HistoricalSimulation is null
               ? header.HistoricalSimulation is null
                 && header.ThreadMessageIds is { Count: > 0 and <= 50 } && header.ThreadMessageIds.All(MessageId)
                 && header.ThreadMessageIds.Any(reference => scope.OutgoingMessageIds.Contains(reference, StringComparer.Ordinal))
               : header.ThreadMessageIds is { Count: 0 } && header.HistoricalSimulation == scope.HistoricalSimulation
                 && BusinessHistoricalSimulatedArtifactPolicy.Valid(header.HistoricalSimulation, header.ObservedAtUtc));
    /// <summary>
    /// Record equality would compare the arrays by reference, so both collections are blanked for
    /// the record comparison and then compared element by element with ordinal comparison.
    /// </summary>
    private static bool SameHeader(BusinessLocalReplyHeader before, BusinessLocalReplyHeader after)
        => before with { RecipientMailboxes = [], ThreadMessageIds = [] }
           == after with { RecipientMailboxes = [], ThreadMessageIds = [] }
           && before.RecipientMailboxes.SequenceEqual(after.RecipientMailboxes, StringComparer.Ordinal)
           && before.ThreadMessageIds.SequenceEqual(after.ThreadMessageIds, StringComparer.Ordinal);
    /// <summary>
    /// Ids are compared without angle brackets, so a bracketed or whitespace-containing form is
    /// rejected.
    /// </summary>
    private static bool MessageId(string value)
        => BusinessStageResultContract.Bounded(value, 320) && !value.Any(char.IsWhiteSpace)
           && !value.Contains('<') && !value.Contains('>');
    private static bool Mailbox(string? value)
        => BusinessStageResultContract.Bounded(value, 255)
           && MailAddress.TryCreate(value, out var address) && address.Address == value;
}
