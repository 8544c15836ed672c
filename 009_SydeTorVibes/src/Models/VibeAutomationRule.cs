namespace SydeTor.Vibes.Models;

/// <summary>
/// An EVENT → CONDITIONS → ACTIONS rule: "when a <c>&lt;trigger&gt;</c>,
/// if <c>&lt;conditions&gt;</c>, do <c>&lt;actions&gt;</c>". Distinct from
/// <see cref="VibeRecordRule"/>, which is a single-record structural/plausibility guard
/// ("startDate must be before endDate") with no side effects. An automation's actions
/// do have side effects: set a field on the matching record, or send a notification.
/// Persisted on <see cref="VibeAppSchema"/>.
/// </summary>
public sealed class VibeAutomationRule
{
    /// <summary>Stable id — generated once, never shown.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>Human-readable name/label.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether the rule is active.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>What kind of event makes this rule eligible.</summary>
    public VibeAutomationTrigger Trigger { get; set; } = VibeAutomationTrigger.Schedule;

    /// <summary>Filters a record must match, using the same <see cref="VibeViewFilter"/>
    /// operator set a saved list view uses. Empty means "every record matches".</summary>
    public List<VibeViewFilter> Conditions { get; set; } = [];

    /// <summary>What to do to each matching record.</summary>
    public List<VibeAutomationAction> Actions { get; set; } = [];

    /// <summary>A one-line, plain-English summary like
    /// <c>"Each day, if Due date is on or before today: send a notification."</c>
    /// — deterministic string assembly. Field names resolve to their display labels when
    /// found on <paramref name="schema"/>; relative-date values resolve to their
    /// plain-English meaning.</summary>
    public string Describe(VibeAppSchema schema)
    {
        // Every trigger other than Schedule is described as a change event.
        var when = Trigger == VibeAutomationTrigger.Schedule
            ? "Each day"
            : $"When a {schema.EntityName} changes";
        // Conditions are joined with "and". Only the four ordering operators pass the value
        // through VibeRelativeDates. Equals and any unlisted operator fall to the default "is
        // “value”".
        var cond = Conditions.Count == 0
            ? string.Empty
            : ", if " + string.Join(" and ", Conditions.Select(c =>
                $"{LabelOf(c.Field)} {c.Op switch
                {
                    VibeFilterOp.LessThan => $"is before {Internal.VibeRelativeDates.Describe(c.Value)}",
                    VibeFilterOp.GreaterThan => $"is after {Internal.VibeRelativeDates.Describe(c.Value)}",
                    VibeFilterOp.LessOrEqual => $"is on or before {Internal.VibeRelativeDates.Describe(c.Value)}",
                    VibeFilterOp.GreaterOrEqual => $"is on or after {Internal.VibeRelativeDates.Describe(c.Value)}",
                    VibeFilterOp.NotEquals => $"is not “{c.Value}”",
                    VibeFilterOp.Contains => $"contains “{c.Value}”",
                    VibeFilterOp.IsTrue => "is checked",
                    VibeFilterOp.IsFalse => "is unchecked",
                    VibeFilterOp.IsEmpty => "is empty",
                    VibeFilterOp.IsNotEmpty => "is filled",
                    _ => $"is “{c.Value}”",
                }}"));
        // An empty action list still gives a full sentence, ending "do nothing.". Every action
        // kind except SetField reads as a notification.
        var does = Actions.Count == 0
            ? "do nothing"
            : string.Join(" and ", Actions.Select(a => a.Kind switch
            {
                VibeAutomationActionKind.SetField => $"set {LabelOf(a.Field)} to “{a.Value}”",
                _ => "send a notification",
            }));
        // For example, a Schedule rule with no conditions and one notify action gives "Each day:
        // send a notification."
        return $"{when}{cond}: {does}.";

        string LabelOf(string? name)
        {
            // A blank field reference shows as "?" so the sentence never has a gap.
            if (string.IsNullOrWhiteSpace(name)) return "?";
            var f = schema.Field(name);
            // Unknown fields and fields with a blank Label fall back to the raw name.
            return f is not null && !string.IsNullOrWhiteSpace(f.Label) ? f.Label : name;
        }
    }
}
