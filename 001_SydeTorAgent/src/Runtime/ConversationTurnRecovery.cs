/*
 * Supports resuming after a failed conversation turn. A fixed instruction tells the model to
 * reconcile saved tool receipts rather than repeat actions, and HasVisibleContinuation decides
 * whether a failure has already been answered.
 */
namespace SydeTor.Agent.Runtime;

public static class ConversationTurnRecovery
{
    public const string ReceiptReconciliationInstruction =
        "Inspect the saved tool receipts and existing transcript before taking further action. Do not repeat actions whose " +
        "successful receipts already establish completion. A started, interrupted, timed-out, or failed tool call may still " +
        "have changed external state. Reconcile that outcome with a read-only inspection before considering another attempt; " +
        "if the outcome cannot be established, preserve the partial results and explain the exact verification needed instead " +
        "of repeating the action. Continue only the remaining work. If the work is complete and only the answer is missing, " +
        "finish the answer from the saved receipts.";

    public static bool HasVisibleContinuation(IReadOnlyList<ChatTurnInfo> turns, Guid failedTurnId)
    {
        var failed = turns.FirstOrDefault(turn => turn.Id == failedTurnId);
        // A failed turn id that is not in the list counts as not continued.
        if (failed is null) return false;

        // Later turns of the same conversation are checked in sequence order, and the first
        // completed continuation with non-blank assistant text settles it. For example, if turn 4
        // failed, turn 5 is a continuation still running and turn 6 is a completed continuation
        // with text, the result is true.
        foreach (var continuation in turns
                     .Where(turn => turn.ConversationId == failed.ConversationId && turn.Sequence > failed.Sequence)
                     .OrderBy(turn => turn.Sequence))
        {
            // Only immediately following user continuations can supersede the failure.
            // An unrelated later prompt must not make an unresolved earlier failure disappear.
            if (!continuation.IsContinuation)
                return false;

            if (continuation.CompletedUtc.HasValue && !string.IsNullOrWhiteSpace(continuation.AssistantText))
                return true;
        }

        return false;
    }
}
