namespace SydeTor.Skills.FileSkills;

/// <summary>
/// Kind of top-level resource directory within a skill folder.
/// </summary>
public enum SkillResourceKind
{
    /// <summary>
    /// Explicit values keep existing serialized kinds stable if members are added.
    /// </summary>
    Reference = 0,
    Asset = 1,
    Script = 2,
    Other = 3
}
