using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// The three answers a principal gives to "may I run this action?", each a
/// distinct <see cref="InteractionChoice.Id"/>.
/// </summary>
public static class AppControlApprovalChoice
{
    public const string ApproveOnce = "approve-once";
    public const string ApproveAndAllowScope = "approve-and-allow-scope";
    public const string Decline = "decline";

    /// <summary>
    /// Approve-and-allow is offered only when the caller says a standing
    /// scope may be granted.
    /// </summary>
    public static IReadOnlyList<InteractionChoice> For(bool offersStandingScope)
    {
        var choices = new List<InteractionChoice>
        {
            new(ApproveOnce, "Approve once", "Run exactly this action now, one time."),
        };
        if (offersStandingScope)
        {
            choices.Add(new(
                ApproveAndAllowScope,
                "Approve and allow for 30 days",
                "Also let this agent send from this account to these recipients for 30 days, " +
                "up to 20 a day, without asking each time."));
        }
        choices.Add(new(Decline, "Decline", "Do not run it. The agent is told the action was declined."));
        return choices;
    }
}
