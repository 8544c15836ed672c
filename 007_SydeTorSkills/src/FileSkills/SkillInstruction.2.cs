namespace SydeTor.Skills.FileSkills;

/// <summary>
/// A markdown instruction block attached to a skill and surfaced to agents at
/// execution time. Used to build the background-knowledge context block that
/// gets inlined into a prompt — it's never executed as arbitrary code, only
/// declared and passed through to the LLM as data.
/// </summary>
public record SkillInstruction(
    /// <summary>The skill id this instruction block belongs to.</summary>
    string SkillId,
    string Name,
    string Description,
    /// <summary>Markdown body.</summary>
    string Instructions,
    /// <summary>Score for how relevant this skill is to the current task.</summary>
    float Relevance);
