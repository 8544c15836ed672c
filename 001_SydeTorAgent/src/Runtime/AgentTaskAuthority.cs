using System.Text;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// The complete immutable instruction frame supplied to an employee turn.
/// </summary>
/// <remarks>
/// A boss-assigned task is not a feedback comment. It is the objective boundary for one turn. Standing
/// instructions remain authoritative only when they do not conflict with the assigned task; KG memory is
/// advisory historical context and cannot overrule either the task or a standing instruction.
/// </remarks>
public static class AgentTaskAuthority
{
    /// <summary>The exact precedence contract exposed to the model.</summary>
    public const string InstructionPrecedence =
        "The current boss-assigned task is the most specific operating instruction. When it directly conflicts "
        + "with a standing role-manual rule, learned practice, recalled conversation, or KG fact about prior "
        + "policy, follow the current boss task for this objective and treat the older instruction as "
        + "superseded for this task. Do not silently remove a requested result to satisfy stale context; "
        + "mention the resolved conflict in the completion report. The full current saved job definition "
        + "governs standing operating procedures ahead of historical role-template text. The current "
        + "boss-assigned task remains the most specific instruction when it conflicts with that saved "
        + "definition.";

    /// <summary>A conservative bound that leaves room for the model's response and tools.</summary>
    public const int DefaultMaximumCharacters = 64_000;

    /// <summary>Creates the explicit frame or reports that the contract does not fit in the budget.</summary>
    public static bool TryFormat(
        string subject,
        string task,
        string definition,
        string roleManual,
        string learnedPractices,
        string allowedActions,
        int maximumCharacters,
        out string text)
    {
        // Budgets outside 4,096 to 256,000 are a caller error and throw; only a frame that is too
        // large for a valid budget returns false.
        if (maximumCharacters is < 4_096 or > 256_000)
            throw new ArgumentOutOfRangeException(nameof(maximumCharacters));

        // This order is the precedence the model reads: the task and its subject first, then the
        // precedence rule, the saved definition, the subordinate manual and practices, and the
        // actions.
        var sections = new[]
        {
            ("Current assigned task subject", subject),
            ("Current assigned task", task),
            ("Instruction precedence", InstructionPrecedence),
            ("Current Saved Job Definition", definition),
            ("Historical Role Operating Manual (subordinate to current task and saved definition)", roleManual),
            ("Learned practices (subordinate to current task and saved definition)", learnedPractices),
            ("Current allowed actions", allowedActions)
        };
        // The size check counts every label, even for sections skipped below, plus 8 characters of
        // framing per section. A null value counts as 0. The long sum cannot overflow int.
        if (sections.Sum(s => (long)s.Item1.Length + (s.Item2?.Length ?? 0) + 8L) > maximumCharacters)
        {
            // Nothing is truncated. The caller gets an empty frame and must not run a partial one.
            text = "";
            return false;
        }

        var builder = new StringBuilder();
        foreach (var (label, value) in sections)
        {
            // A null or blank section is dropped together with its heading.
            if (string.IsNullOrWhiteSpace(value))
                continue;
            builder.Append("## ").AppendLine(label).AppendLine(value).AppendLine();
        }

        text = builder.ToString();
        return true;
    }
}
