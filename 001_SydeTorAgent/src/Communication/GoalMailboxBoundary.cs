/*
 * Starts a goal delivery and returns it only when it matches the requested goal, conversation and
 * worker and its messages and formatted context agree with each other. It also records delivery
 * outcomes on a best-effort basis. BeginAsync chooses between the plain mailbox call and the
 * lease-checked one, then rejects any mismatch with InvalidDataException. TryRecordAsync discards
 * recording failures unless the caller's token asked to cancel.
 */
using System.Linq;
using System.IO;

namespace SydeTor.Agent.Communication;

public static class GoalMailboxBoundary
{
    /// <summary>
    /// Returns null when there is no mailbox or goal id, or when the mailbox has nothing to
    /// deliver. A lease token requires the mailbox to implement IGoalWorkerDeliverySink and the
    /// token to be non-blank; otherwise this throws UnauthorizedAccessException.
    /// </summary>
    public static async Task<GoalDelivery?> BeginAsync(IGoalMailbox? mailbox, Guid? goalId,
        string conversationId, string workerId, int maxCharacters = 16_000, CancellationToken ct = default,
        string? expectedLeaseToken = null)
    {
        if (mailbox is null || goalId is null) return null;
        var delivery = expectedLeaseToken is null
            ? await mailbox.BeginDeliveryAsync(goalId.Value, conversationId, workerId, maxCharacters, ct).ConfigureAwait(false)
            : mailbox is IGoalWorkerDeliverySink leaseSink && !string.IsNullOrWhiteSpace(expectedLeaseToken)
                ? await leaseSink.BeginDeliveryForWorkerAsync(
                    goalId.Value, conversationId, workerId, expectedLeaseToken, maxCharacters, ct).ConfigureAwait(false)
                : throw new UnauthorizedAccessException(
                    "This mailbox cannot admit the exact goal worker lease.");
        if (delivery is null) return null;
        // Message ids must be unique under ordinal comparison. An attachment issue is allowed only
        // alongside at least one attachment and must be at most 2000 characters. The context must
        // equal a fresh FormatDelivery result, so a 16001-character context under the default
        // limit of 16000 is rejected.
        if (delivery.GoalId != goalId || delivery.ConversationId != conversationId ||
            delivery.WorkerId != workerId || string.IsNullOrWhiteSpace(delivery.Id) ||
            delivery.Messages.Count == 0 ||
            delivery.Messages.Select(message => message.Id)
                .Distinct(StringComparer.Ordinal).Count() != delivery.Messages.Count ||
            delivery.Messages.Any(message => message.GoalId != goalId ||
                message.DeliveryId != delivery.Id || message.State != GoalDeliveryState.Presenting ||
                string.IsNullOrWhiteSpace(message.Id) || string.IsNullOrWhiteSpace(message.Text) ||
                message.Text.Length > 8000 ||
                !GoalMessaging.AreValidAttachments(message.Attachments) ||
                message.AttachmentIssue is not null && (message.Attachments is not { Count: > 0 } ||
                    string.IsNullOrWhiteSpace(message.AttachmentIssue) ||
                    message.AttachmentIssue.Length > 2000)) ||
            string.IsNullOrWhiteSpace(delivery.ContextText) || delivery.ContextText.Length > maxCharacters ||
            !GoalMessaging.IsValidChronology(delivery.Messages, delivery.Chronology) ||
            delivery.ContextText != GoalMessaging.FormatDelivery(
                delivery.Id, delivery.Messages, delivery.Chronology))
            throw new InvalidDataException("The goal inbox returned an unbound or incomplete delivery.");
        return delivery;
    }

    public static async Task TryRecordAsync(IGoalMailbox? mailbox, GoalDelivery delivery,
        GoalDeliveryState state, string? detail, CancellationToken ct = default)
    {
        // A recording failure never replaces the caller's outcome. Cancellation is rethrown only
        // when this call's own token was cancelled.
        try { await mailbox!.RecordDeliveryAsync(delivery.Id, state, detail, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }
}
