namespace SydeTor.Skills.Models;

public enum PermissionLevel
{
    /// <summary>
    /// Below Standard: granted implicitly when the skill is invoked.
    /// </summary>
    Safe = -1,
    /// <summary>
    /// Standard is zero, so a default-initialized level is Standard rather than a higher one.
    /// </summary>
    Standard,
    Sensitive,
    Write,
    Elevated,
    ExternallyVisibleWrite,
    ExternalSend,
    Restricted,
    Destructive,
    Admin,
    System
}
