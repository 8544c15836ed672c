namespace SydeTor.Skills.Models;

public enum PermissionLevel
{
    /// <summary>
    /// Standard is first, so a default-initialized level is Standard rather than a higher one.
    /// </summary>
    Standard,
    Elevated,
    Restricted,
    Admin
}
