namespace SydeTor.Skills.FileSkills;

/// <summary>
/// A SKILL.md as read by <see cref="SkillManifestParser"/>: frontmatter fields plus the markdown
/// instruction body. The loader then records where it came from, whether a publisher signature
/// verified it, and the files it bundles.
/// </summary>
public class SkillManifest
{
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public string Version { get; set; } = "1.0.0";

    public string Category { get; set; } = "";

    /// <summary>The trust level as the file declares it; <see cref="FileBasedSkill.MapTrustLevel"/> caps it by source.</summary>
    public string TrustLevel { get; set; } = "";

    public string FunctionType { get; set; } = "";

    public string? License { get; set; }

    public string Compatibility { get; set; } = "";

    public List<string> AllowedTools { get; set; } = [];

    public float? Temperature { get; set; }

    public int? MaxTokens { get; set; }

    public List<string> Keywords { get; set; } = [];

    /// <summary>Requested permission ids; ids that name no known permission grant nothing.</summary>
    public List<string> Permissions { get; set; } = [];

    public List<SkillManifestFunction> Functions { get; set; } = [];

    /// <summary>Author-defined values under <c>metadata:</c>, keys compared ignoring case.</summary>
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Top-level frontmatter keys that are neither in the specification nor understood here.</summary>
    public List<string> UnknownKeys { get; set; } = [];

    /// <summary>Problems the parser noticed; the validator reports them as warnings.</summary>
    public List<SkillManifestDiagnostic> Diagnostics { get; set; } = [];

    /// <summary>The markdown body after the frontmatter, trimmed.</summary>
    public string Instructions { get; set; } = "";

    /// <summary>Full path of the SKILL.md this manifest was read from; empty for content parsed in memory.</summary>
    public string SourcePath { get; set; } = "";

    /// <summary>The folder holding SKILL.md, from which bundled resources are read.</summary>
    public string? SourceDirectory => string.IsNullOrEmpty(SourcePath) ? null : Path.GetDirectoryName(SourcePath);

    public SkillSource Source { get; set; } = SkillSource.Unknown;

    /// <summary>True only after the loader verified the folder against a publisher signature.</summary>
    public bool VerifiedPublisher { get; set; }

    /// <summary>Files bundled beside SKILL.md, as metadata only.</summary>
    public IReadOnlyList<SkillResource> Resources { get; set; } = [];
}

/// <summary>One function declared under <c>functions:</c> in a SKILL.md.</summary>
public class SkillManifestFunction
{
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public string ReturnType { get; set; } = "string";

    public List<SkillManifestParameter> Parameters { get; set; } = [];
}

/// <summary>One parameter of a <see cref="SkillManifestFunction"/>.</summary>
public class SkillManifestParameter
{
    public string Name { get; set; } = "";

    public string Type { get; set; } = "string";

    public string Description { get; set; } = "";

    public bool Required { get; set; }

    /// <summary>Used by the prompt builder only when the caller supplies no value.</summary>
    public string? DefaultValue { get; set; }

    public List<string>? ValidValues { get; set; }

    public string? OptionsSource { get; set; }

    public List<string> DependsOn { get; set; } = [];
}

/// <summary>A parser finding about one frontmatter field.</summary>
public sealed record SkillManifestDiagnostic(string Field, string Message);
