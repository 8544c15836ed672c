/*
 * Maps a verifier's hostDisposition to host state and carries the prompt text that asks the
 * verifier for it.
 */
namespace SydeTor.Agent.Continual;

public static class ContinualDeliveryDisposition
{
    /// <summary>
    /// Text for the Unavailable case, telling the host to check saved output rather than rerun
    /// finished actions.
    /// </summary>
    public const string UnavailableReason =
        "Verifier omitted or supplied an invalid required host disposition; verify the saved output without repeating completed actions.";

    public const string PromptInstructions =
        """
        For a delivered action objective include "hostDisposition": "completed" or "waiting_for_input".
        Bind this disposition to the ORIGINAL objective and any remaining fact, decision, authority or action
        only the person can supply. Choose waiting_for_input if the requested result requires the host to
        keep the objective pending for that dependency, even when reporting the blocker satisfied a fallback.
        An assistant saying it parked an objective is an untrusted claim: prose cannot mutate host state.
        The host will perform the waiting transition; do not pretend it already happened.
        Choose completed for a finished result or a clear decline/report explicitly permitted as the entire
        alternative deliverable, without a required pending objective. Information about a waiting state
        does not request that state. A completed receipt-backed action still needs successful exact references.
        """;

    /// <summary>
    /// Non-action objectives resolve to Completed whatever the audit says. Otherwise the value is
    /// trimmed and lowercased, so " Completed " maps to Completed; a null audit, a missing or null
    /// disposition, or any other word yields Unavailable, which pairs with UnavailableReason.
    /// </summary>
    public static ContinualDeliveryHostDisposition Resolve(
        ContinualDeliveryAudit? audit, bool actionObjective)
    {
        if (!actionObjective)
        {
            return ContinualDeliveryHostDisposition.Completed;
        }
        return (audit?.HostDisposition?.Trim().ToLowerInvariant()) switch
        {
            "completed" => ContinualDeliveryHostDisposition.Completed,
            "waiting_for_input" => ContinualDeliveryHostDisposition.WaitingForInput,
            _ => ContinualDeliveryHostDisposition.Unavailable
        };
    }
}
