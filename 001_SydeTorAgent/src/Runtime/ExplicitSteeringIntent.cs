using System.Text.RegularExpressions;

namespace SydeTor.Agent.Runtime;

/// <summary>Classifies explicit mid-turn corrections without crossing the deterministic persistence boundary.</summary>
public sealed partial record ExplicitSteeringIntent(
    bool PersonalOnly,
    bool Tomorrow,
    bool NoSchemaChanges = false)
{
    /// <summary>Extracts only affirmative, narrowly-scoped steering signals supported by the user's wording.</summary>
    public static ExplicitSteeringIntent Parse(string message)
    {
        // This is checked before the negation gate because its own phrases contain "don't" or "do
        // not" and would otherwise never register.
        bool noSchemaChanges = SchemaChangePrecludedRegex().IsMatch(message);

        // A negated or interrogative phrase is not authority to execute either correction.
        if (NegationOrQuestionRegex().IsMatch(message))
            return new ExplicitSteeringIntent(false, false, noSchemaChanges);

        // A bare "and tomorrow" counts only alongside personal-only. "move", "reschedule" or
        // "remind me" may reach "tomorrow" across at most 80 characters, never crossing ., ! or ?.
        bool personalOnly = PersonalOnlyRegex().IsMatch(message);
        // "Make it tomorrow" is an ellipsis that refers back to the active reminder; an
        // unqualified client message must not become a global "move every reminder" command.
        bool tomorrow =
            MoveTomorrowRegex().IsMatch(message)
            || (personalOnly && MakeItTomorrowRegex().IsMatch(message));
        return new ExplicitSteeringIntent(personalOnly, tomorrow, noSchemaChanges);
    }

    [GeneratedRegex(@"\b(?:no\s+(?:database\s+)?schema\s+changes|(?:do\s+not|don't)\s+(?:change|modify|alter)\s+(?:the\s+)?(?:database\s+)?schema)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SchemaChangePrecludedRegex();

    /// <summary>
    /// A single "?" or "not" anywhere clears both corrections, so "Personal only, not work" yields
    /// no personal-only flag.
    /// </summary>
    [GeneratedRegex(@"\b(?:not|never|don't|do\s+not|isn't|instead\s+of)\b|\?", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex NegationOrQuestionRegex();

    /// <summary>
    /// This matches "only use my personal" or "personal accounts only", never a bare "personal".
    /// </summary>
    [GeneratedRegex(@"\b(?:only\s+(?:use\s+)?(?:my\s+)?personal|personal\s+(?:accounts?\s+)?only)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PersonalOnlyRegex();

    // Without an action verb this wording can either be a destination or a casual remark.
    [GeneratedRegex(@"\b(?:make\s+the\s+reminder|move\b[^.!?]{0,80}|reschedule\b[^.!?]{0,80}|remind\s+me\b[^.!?]{0,80})\s+(?:to\s+)?tomorrow\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MoveTomorrowRegex();

    // Inside a personal-only correction, this can refer only to the active reminder.
    [GeneratedRegex(@"\b(?:and\s+(?:make\s+it\s+)?|make\s+it\s+(?:to\s+)?)tomorrow\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MakeItTomorrowRegex();
}
