namespace SydeTor.Skills.Models;

/// <summary>
/// Configuration options for the skill registry and execution engine.
/// </summary>
public class SkillRegistryConfiguration
{
    /// <summary>Whether to automatically discover and load skills from folders.</summary>
    public bool AutoDiscoverSkills { get; set; } = false;

    /// <summary>Default trust level assigned to new skills.</summary>
    public SkillTrustLevel DefaultTrustLevel { get; set; } = SkillTrustLevel.Verified;

    /// <summary>Whether skills are enabled by default when loaded.</summary>
    public bool AutoEnableSkills { get; set; } = true;

    /// <summary>Assemblies to scan for built-in skills.</summary>
    public List<string> AssembliesToScan { get; set; } = new();

    /// <summary>Skills that are always enabled regardless of other settings.</summary>
    public List<string> AlwaysEnabledSkills { get; set; } = new();

    /// <summary>Skills that are always disabled.</summary>
    public List<string> AlwaysDisabledSkills { get; set; } = new();

    /// <summary>Default execution timeout for skill functions.</summary>
    public TimeSpan DefaultExecutionTimeout { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>Whether to require sandbox execution for untrusted skills.</summary>
    public bool RequireSandboxForUntrusted { get; set; } = true;

    /// <summary>Whether to log all skill executions.</summary>
    public bool LogExecutions { get; set; } = true;

    /// <summary>Maximum concurrent skill executions.</summary>
    public int MaxConcurrentExecutions { get; set; } = 10;
}
