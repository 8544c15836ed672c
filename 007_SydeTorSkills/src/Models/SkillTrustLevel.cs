namespace SydeTor.Skills.Models;

public enum SkillTrustLevel
{
    /// <summary>
    /// Untrusted is first, so an unset trust level defaults to the lowest trust.
    /// </summary>
    Untrusted,
    Community,
    Verified,
    Trusted,
    System
}
