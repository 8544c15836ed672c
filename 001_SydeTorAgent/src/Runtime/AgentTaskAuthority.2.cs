/*
 * Assembles a markdown briefing from the task subject, task, precedence rule, saved definition,
 * role manual, learned practices and allowed actions, always in that order and each under a "## "
 * heading. TryFormat estimates the total size first and returns false with empty text instead of
 * cutting any section short.
 */
using System.Text;

namespace SydeTor.Agent.Runtime;

public static class AgentTaskAuthority
{
    public const string InstructionPrecedence =
        "The current boss-assigned task is the most specific operating instruction. When it " +
        "directly conflicts with a standing role-manual rule, learned practice, recalled " +
        "conversation, or KG fact about prior policy, follow the current boss task for this " +
        "objective and treat the older instruction as superseded for this task. Do not silently " +
        "remove a requested result to satisfy stale context; mention the resolved conflict in " +
        "the completion report. The full current saved job definition governs standing operating " +
        "procedures ahead of historical role-template text. The current boss-assigned task remains " +
        "the most specific instruction when it conflicts with that saved definition.";
    public const int DefaultMaximumCharacters = 64_000;

    /// <summary>
    /// Builds the operational briefing without allowing context that must be isolated as
    /// evidence to be silently discarded. Oversized content is an explicit failure.
    /// </summary>
    public static bool TryFormat(
        string subject,
        string task,
        string? definition,
        string? roleManual,
        string? learnedPractices,
        string allowedActions,
        int maximumCharacters,
        out string text)
    {
        // An out-of-range limit is a caller error and throws, while oversized content returns
        // false.
        if (maximumCharacters is < 4096 or > 256_000) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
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
        // Each section is estimated as its title plus its content plus 8, and blank sections that
        // are skipped later still count; the long cast keeps the sum from overflowing. For
        // example, a 20-character title with 100 characters of content adds 128.
        if (sections.Sum(section => (long)section.Item1.Length + (section.Item2?.Length ?? 0) + 8) > maximumCharacters)
        {
            text = ""; return false;
        }
        var brief = new StringBuilder();
        foreach (var (title, content) in sections)
        {
            // Null or whitespace sections are left out together with their heading; if no role
            // manual is given, no manual heading appears.
            if (string.IsNullOrWhiteSpace(content)) continue;
            brief.Append("## ").AppendLine(title).AppendLine(content).AppendLine();
        }
        text = brief.ToString();
        return true;
    }
}
