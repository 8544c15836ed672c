namespace SydeTor.Skills.FileSkills;

/// <summary>
/// An activated skill's instruction payload, delivered to the model as an
/// ordinary tool/observation result. The cached system prefix and loaded tool
/// schemas never change mid-run; activation content rides a result and is
/// re-placed when compaction preserves it (as a system
/// message, tool result, or dynamic context block).
/// </summary>
public record SkillInstruction(
    string SkillId,
    string Name,
    string Description,
    string Instructions,
    float Relevance);
