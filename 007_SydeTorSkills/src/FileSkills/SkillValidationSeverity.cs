/*
 * Two validation severities; Warning is zero, so it is the default value.
 */
namespace SydeTor.Skills.FileSkills;

public enum SkillValidationSeverity
{
    Warning = 0,
    Error = 1
}
