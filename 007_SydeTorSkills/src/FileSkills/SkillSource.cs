namespace SydeTor.Skills.FileSkills;

/// <summary>
/// Where the skill came from.
/// </summary>
public enum SkillSource
{
    /// <summary>
    /// Zero is Unknown, so a default or unset value never claims a real origin.
    /// </summary>
    Unknown = 0,
    BuiltIn = 1,
    Suggested = 2,
    Imported = 3,
    Authored = 4
}
