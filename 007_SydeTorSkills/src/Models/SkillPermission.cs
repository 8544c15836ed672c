/*
 * Defines a permission a skill needs, with an ID, display name, description and security level,
 * plus shared static instances for common operations. Equality and hashing depend only on
 * PermissionId and ignore case, so two instances with the same ID but a different Name or Level
 * count as one permission in sets and dictionaries. The properties are init-only, so the shared
 * instances cannot be changed once built.
 */
namespace SydeTor.Skills.Models;

/// <summary>
/// Represents a permission that a skill requires to operate.
/// </summary>
public class SkillPermission
{
    /// <summary>Unique permission identifier (e.g., "data.read", "email.send").</summary>
    public required string PermissionId { get; init; }

    /// <summary>Human-readable name.</summary>
    public required string Name { get; init; }

    /// <summary>Detailed description of what this permission allows.</summary>
    public string Description { get; init; } = "";

    /// <summary>Security level of this permission.</summary>
    public PermissionLevel Level { get; init; }

    /// <summary>
    /// Only PermissionId is compared, using ordinal ignore-case; for example, "Data.Read" equals
    /// ReadData even if its Name or Level differs.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is SkillPermission other && PermissionId.Equals(other.PermissionId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The hash is taken from the lowercased ID so that IDs differing only in ASCII case, such as
    /// "DATA.READ" and "data.read", hash alike, as the case-insensitive Equals requires.
    /// </summary>
    public override int GetHashCode() => PermissionId.ToLowerInvariant().GetHashCode();

    /// <summary>
    /// For example, ReadData prints as "Read Data (data.read)".
    /// </summary>
    public override string ToString() => $"{Name} ({PermissionId})";

    // Permission definitions for common operations
    public static readonly SkillPermission ReadData = new()
    {
        PermissionId = "data.read",
        Name = "Read Data",
        Description = "Read application data",
        Level = PermissionLevel.Standard
    };

    /// <summary>
    /// Writing data sits one level above reading it: Elevated rather than Standard.
    /// </summary>
    public static readonly SkillPermission WriteData = new()
    {
        PermissionId = "data.write",
        Name = "Write Data",
        Description = "Modify application data",
        Level = PermissionLevel.Elevated
    };

    public static readonly SkillPermission SendEmail = new()
    {
        PermissionId = "email.send",
        Name = "Send Email",
        Description = "Send emails on behalf of user",
        Level = PermissionLevel.Elevated
    };

    public static readonly SkillPermission ReadEmail = new()
    {
        PermissionId = "email.read",
        Name = "Read Email",
        Description = "Read user emails",
        Level = PermissionLevel.Standard
    };

    public static readonly SkillPermission NetworkAccess = new()
    {
        PermissionId = "network.access",
        Name = "Network Access",
        Description = "Make external network requests",
        Level = PermissionLevel.Elevated
    };

    /// <summary>
    /// Reading files is Elevated, while writing files (below) is Restricted.
    /// </summary>
    public static readonly SkillPermission FileSystemRead = new()
    {
        PermissionId = "filesystem.read",
        Name = "File System Read",
        Description = "Read files from the file system",
        Level = PermissionLevel.Elevated
    };

    public static readonly SkillPermission FileSystemWrite = new()
    {
        PermissionId = "filesystem.write",
        Name = "File System Write",
        Description = "Write files to the file system",
        Level = PermissionLevel.Restricted
    };

    /// <summary>
    /// Of the shared instances, this is the only one at Admin level.
    /// </summary>
    public static readonly SkillPermission ExecuteCode = new()
    {
        PermissionId = "code.execute",
        Name = "Execute Code",
        Description = "Execute arbitrary code or commands",
        Level = PermissionLevel.Admin
    };

    public static readonly SkillPermission ReadDiagnostics = new()
    {
        PermissionId = "diagnostics.read",
        Name = "Read Diagnostics",
        Description = "Read local health and diagnostic information",
        Level = PermissionLevel.Standard
    };

    /// <summary>
    /// Unlike data.write, this write permission is at Standard level.
    /// </summary>
    public static readonly SkillPermission WritesLocal = new()
    {
        PermissionId = "local.write",
        Name = "Local Changes",
        Description = "Request governed changes on this device",
        Level = PermissionLevel.Standard
    };
}
