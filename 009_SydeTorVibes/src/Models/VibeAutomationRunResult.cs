namespace SydeTor.Vibes.Models;

/// <summary>
/// The result of an automation-applying pass. Every count describes a change that
/// happened (or, for <see cref="ActionsBlocked"/>, an action that was not performed).
/// </summary>
public sealed class VibeAutomationRunResult
{
    /// <summary>How many enabled rules were evaluated.</summary>
    public int RulesEvaluated { get; set; }

    /// <summary>How many (rule, matching-record) pairs passed the trigger/conditions.</summary>
    public int RecordsMatched { get; set; }

    /// <summary>How many (rule, record) pairs actually executed their actions.</summary>
    public int Fired { get; set; }

    /// <summary>How many pairs were skipped because they had already fired before.</summary>
    public int SkippedAlreadyFired { get; set; }

    /// <summary>How many new notifications these fires added.</summary>
    public int NotificationsCreated { get; set; }

    /// <summary>How many set-field actions wrote a new value onto a record.</summary>
    public int FieldsSet { get; set; }

    /// <summary>How many actions were blocked rather than performed.</summary>
    public int ActionsBlocked { get; set; }

    /// <summary>A one-line, plain-English summary suitable for echoing straight back
    /// into a tool result.</summary>
    public string Summary => Fired == 0
        ? "No automations fired."
        : $"{Fired} automation fire{(Fired == 1 ? "" : "s")}: {NotificationsCreated} notification{(NotificationsCreated == 1 ? "" : "s")}"
          + (FieldsSet > 0 ? $", {FieldsSet} field update{(FieldsSet == 1 ? "" : "s")}" : "")
          + (ActionsBlocked > 0 ? $", {ActionsBlocked} blocked action{(ActionsBlocked == 1 ? "" : "s")}" : "")
          + ".";
}
