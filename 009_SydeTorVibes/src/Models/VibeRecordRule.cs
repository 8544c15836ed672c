namespace SydeTor.Vibes.Models;

/// <summary>
/// A per-record guard checked on every save (see <see cref="VibeRecordValidator"/>): either a
/// comparison of two fields (<c>startDate</c> must be before <c>endDate</c>), or a field that is
/// required while a condition on another field holds.
/// </summary>
public sealed class VibeRecordRule
{
    public VibeRecordRuleKind Kind { get; set; }

    /// <summary>The field the rule reports on.</summary>
    public string Field { get; set; } = string.Empty;

    /// <summary><see cref="VibeRecordRuleKind.Compare"/>: the field <see cref="Field"/> is compared with.</summary>
    public string? OtherField { get; set; }

    /// <summary><see cref="VibeRecordRuleKind.Compare"/>: how <see cref="Field"/> must relate to <see cref="OtherField"/>.</summary>
    public VibeFilterOp Op { get; set; }

    /// <summary><see cref="VibeRecordRuleKind.RequireWhen"/>: the field the condition reads.</summary>
    public string? WhenField { get; set; }

    public VibeFilterOp WhenOp { get; set; }

    public string? WhenValue { get; set; }

    /// <summary>Replaces the generated message when set.</summary>
    public string? Message { get; set; }

    /// <summary>The generic words for a comparison operator, as in “Start must be <i>before</i> End”.</summary>
    public static string ComparePhrase(VibeFilterOp op) => op switch
    {
        VibeFilterOp.GreaterThan => "greater than",
        VibeFilterOp.LessThan => "less than",
        VibeFilterOp.GreaterOrEqual => "at least",
        VibeFilterOp.LessOrEqual => "at most",
        VibeFilterOp.NotEquals => "different from",
        _ => "equal to",
    };

    /// <summary>The rule in words; field names resolve to their labels when found on <paramref name="schema"/>.</summary>
    public string Describe(VibeAppSchema schema)
    {
        var field = VibeWorkflowGuard.LabelOf(schema, Field);
        if (Kind == VibeRecordRuleKind.RequireWhen)
        {
            var when = new VibeWorkflowGuardCondition { Field = WhenField ?? string.Empty, Op = WhenOp, Value = WhenValue };
            return $"{field} is required when {when.Describe(schema)}";
        }
        return $"{field} must be {ComparePhrase(Op)} {VibeWorkflowGuard.LabelOf(schema, OtherField)}";
    }
}
