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
    /// <summary>
    /// Verified against the publisher's signature; output at this level or above is not wrapped as
    /// untrusted.
    /// </summary>
    Signed,
    System
}
