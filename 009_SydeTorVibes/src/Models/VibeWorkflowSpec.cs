namespace SydeTor.Vibes.Models;

/// <summary>
/// The lifecycle of a workflow <see cref="VibeFieldType.Select"/> field: its ordered states and the
/// gates (guards) a move between two states must pass.
/// </summary>
public sealed class VibeWorkflowSpec
{
    public List<VibeWorkflowState> States { get; set; } = [];

    public List<VibeWorkflowGuard> Guards { get; set; } = [];

    /// <summary>The state flagged initial, else the first state; null with no states.</summary>
    public string? InitialState => (States.FirstOrDefault(s => s.IsInitial) ?? States.FirstOrDefault())?.Name;
}

/// <summary>
/// An approval gate on a move to <see cref="To"/> (from <see cref="From"/>, or from any state when
/// it is null): when every <see cref="When"/> condition holds, the move needs every
/// <see cref="Require"/> condition to hold and every <see cref="RequireFields"/> field to be filled.
/// </summary>
public sealed class VibeWorkflowGuard
{
    public string? From { get; set; }

    public string To { get; set; } = string.Empty;

    public List<VibeWorkflowGuardCondition> When { get; set; } = [];

    public List<VibeWorkflowGuardCondition> Require { get; set; } = [];

    public List<string> RequireFields { get; set; } = [];

    /// <summary>Shown when the gate blocks a move; null gives a generated message.</summary>
    public string? Message { get; set; }

    /// <summary>A one-line, plain-English summary such as
    /// <c>"Any state → Approved, when Amount is greater than 5000: needs Sign-off filled."</c>
    /// Field names resolve to their labels when found on <paramref name="schema"/>.</summary>
    public string Describe(VibeAppSchema schema)
    {
        var move = $"{(string.IsNullOrWhiteSpace(From) ? "Any state" : From)} → {To}";
        var when = When.Count == 0 ? string.Empty : ", when " + string.Join(" and ", When.Select(c => c.Describe(schema)));
        var needs = Require.Select(c => c.Describe(schema))
            .Concat(RequireFields.Select(f => $"{LabelOf(schema, f)} filled"))
            .ToList();
        return $"{move}{when}: {(needs.Count == 0 ? "blocked" : "needs " + string.Join(" and ", needs))}.";
    }

    internal static string LabelOf(VibeAppSchema schema, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var f = schema.Field(name);
        return f is not null && !string.IsNullOrWhiteSpace(f.Label) ? f.Label : name;
    }
}

/// <summary>One condition of a <see cref="VibeWorkflowGuard"/>: a field compared with a value.</summary>
public sealed class VibeWorkflowGuardCondition
{
    public string Field { get; set; } = string.Empty;

    public VibeFilterOp Op { get; set; }

    public string? Value { get; set; }

    /// <summary>The condition in words, e.g. <c>Amount is greater than “5000”</c>.</summary>
    public string Describe(VibeAppSchema schema)
    {
        var label = VibeWorkflowGuard.LabelOf(schema, Field);
        return Op switch
        {
            VibeFilterOp.IsEmpty => $"{label} is empty",
            VibeFilterOp.IsNotEmpty => $"{label} is filled",
            VibeFilterOp.IsTrue => $"{label} is checked",
            VibeFilterOp.IsFalse => $"{label} is unchecked",
            VibeFilterOp.Contains => $"{label} contains “{Value}”",
            _ => $"{label} is {VibeRecordRule.ComparePhrase(Op)} “{Value}”",
        };
    }
}
