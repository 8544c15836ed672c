namespace SydeTor.Skills.Models;

/// <summary>
/// Represents a skill category for organizing and discovering skills.
/// </summary>
public class SkillCategory
{
    /// <summary>Unique category name.</summary>
    public required string Name { get; init; }

    /// <summary>Human-readable description of what skills in this category do.</summary>
    public string Description { get; init; } = "";

    /// <summary>Parent category name for hierarchical organization (null for root categories).</summary>
    public string? ParentCategory { get; init; }

    /// <summary>
    /// Identity is the name alone, ignoring case, so "email" equals Email even if Description or
    /// ParentCategory differ.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is SkillCategory other && Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lowercased so names that differ only in case hash alike; this must stay consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => Name.ToLowerInvariant().GetHashCode();

    public override string ToString() => Name;

    /// <summary>Email processing and analysis.</summary>
    public static readonly SkillCategory Email = new() { Name = "Email", Description = "Email processing and analysis" };

    /// <summary>Data analysis and querying.</summary>
    public static readonly SkillCategory Data = new() { Name = "Data", Description = "Data analysis and querying" };

    /// <summary>External communications (email, messaging, notifications).</summary>
    public static readonly SkillCategory Communication = new() { Name = "Communication", Description = "External communications" };

    /// <summary>Task automation and workflows.</summary>
    public static readonly SkillCategory Automation = new() { Name = "Automation", Description = "Task automation" };

    /// <summary>Security and threat detection.</summary>
    public static readonly SkillCategory Security = new() { Name = "Security", Description = "Security and threat detection" };

    /// <summary>Knowledge management and retrieval.</summary>
    public static readonly SkillCategory Knowledge = new() { Name = "Knowledge", Description = "Knowledge management and retrieval" };

    /// <summary>Software development tools and utilities.</summary>
    public static readonly SkillCategory Development = new() { Name = "Development", Description = "Software development tools" };

    /// <summary>External tools from MCP connectors.</summary>
    public static readonly SkillCategory External = new() { Name = "External", Description = "External tools from MCP connectors" };

    /// <summary>
    /// Groups skills that do self-healing, troubleshooting and routing-anomaly recovery.
    /// </summary>
    public static readonly SkillCategory Diagnostics = new() { Name = "Diagnostics", Description = "Self-healing, troubleshooting, and routing-anomaly recovery skills" };
}
