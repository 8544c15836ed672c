using System.Text.RegularExpressions;

namespace SydeTor.Skills.FileSkills;

/// <summary>One finding from <see cref="SkillManifestValidator"/>.</summary>
/// <param name="Severity">Whether the skill would be left out of the catalog entirely.</param>
/// <param name="Field">The frontmatter key the finding refers to, or an empty string for a whole-file finding.</param>
/// <param name="Message">
/// Written for a person reading a skill store, not for the author's own tooling — so it names the
/// concrete value at fault ("name 'My Skill' must be lowercase ...") rather than restating a
/// schema rule.
/// </param>
public sealed record SkillValidationFinding(SkillValidationSeverity Severity, string Field, string Message);

/// <summary>
/// Checks a parsed skill folder against the Agent Skills specification found at
/// https://agentskills.io/specification.
///
/// This is separate from <see cref="SkillManifestParser"/> on purpose: parsing is about turning
/// bytes into a <see cref="SkillManifest"/>, whereas validation is about whether that manifest is
/// something another agent would accept. A skill can parse perfectly and still violate the spec,
/// and a store needs to say so rather than quietly repairing it.
/// </summary>
public static partial class SkillManifestValidator
{
    /// <summary>Maximum length of <c>name</c> per the specification.</summary>
    public const int MaxNameLength = 64;

    /// <summary>Maximum length of <c>description</c> per the specification.</summary>
    public const int MaxDescriptionLength = 1024;

    /// <summary>Maximum length of <c>compatibility</c> per the specification.</summary>
    public const int MaxCompatibilityLength = 500;

    /// <summary>
    /// Recommended ceiling for the instruction body, per the specification's progressive
    /// disclosure guidance. The body loads in full whenever the skill activates, so a very large
    /// one costs context on every use.
    /// </summary>
    public const int RecommendedInstructionChars = 20_000;

    /// <summary>
    /// The specification's name rule: lowercase letters, digits, and single hyphens.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex NameShapeRegex();

    /// <summary>
    /// Validates <paramref name="manifest"/> for the skill directory <paramref name="skillDirectoryName"/>.
    /// </summary>
    /// <param name="manifest">The parsed skill.</param>
    /// <param name="skillDirectoryName">
    /// Its folder name under <c>.agents/skills/</c>. Pass null when validating a manifest held in
    /// memory rather than loaded from disk, which skips the name/directory agreement check.
    /// </param>
    public static IReadOnlyList<SkillValidationFinding> Validate(SkillManifest manifest, string? skillDirectoryName = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var findings = new List<SkillValidationFinding>();

        // Only the name and description checks raise errors. Every later finding is a warning and
        // cannot make the skill unloadable.
        ValidateName(manifest.Name, skillDirectoryName, findings);
        ValidateDescription(manifest.Description, findings);

        // Lengths count UTF-16 characters, not bytes.
        if (manifest.Compatibility.Length > MaxCompatibilityLength)
        {
            findings.Add(new(SkillValidationSeverity.Warning, "compatibility",
                $"compatibility is {manifest.Compatibility.Length} characters; the specification allows {MaxCompatibilityLength}."));
        }

        // Measured on the body after the parser trims it. A long body is a warning only.
        if (manifest.Instructions.Length > RecommendedInstructionChars)
        {
            findings.Add(new(SkillValidationSeverity.Warning, "instructions",
                $"The instruction body is {manifest.Instructions.Length:N0} characters and loads in full every time this skill runs. " +
                "Move detailed material into references/ so it is read only when needed."));
        }

        foreach (var unknown in manifest.UnknownKeys)
        {
            findings.Add(new(SkillValidationSeverity.Warning, unknown,
                $"Frontmatter key '{unknown}' is not part of the Agent Skills specification and is not understood by Lanverel. " +
                "Put author-defined values under 'metadata:' so other agents preserve them."));
        }

        // Parser diagnostics, such as unrecognized permissions, pass through as warnings under
        // their own field name.
        foreach (var diagnostic in manifest.Diagnostics)
        {
            findings.Add(new(SkillValidationSeverity.Warning, diagnostic.Field, diagnostic.Message));
        }

        return findings;
    }

    /// <summary>Whether a single finding set would keep the skill out of the catalog.</summary>
    public static bool IsLoadable(IEnumerable<SkillValidationFinding> findings)
        => !findings.Any(f => f.Severity == SkillValidationSeverity.Error);

    /// <summary>
    /// A missing name gives one error and returns, so no shape or directory finding follows it.
    /// Otherwise the checks are independent: "My Skill" in folder "my-skill" yields both a shape
    /// error and a mismatch error.
    /// </summary>
    private static void ValidateName(string? name, string? skillDirectoryName, List<SkillValidationFinding> findings)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            findings.Add(new(SkillValidationSeverity.Error, "name",
                "SKILL.md must declare a name in its YAML frontmatter."));
            return;
        }

        // Exactly 64 characters passes; 65 is an error.
        if (name.Length > MaxNameLength)
        {
            findings.Add(new(SkillValidationSeverity.Error, "name",
                $"name is {name.Length} characters; the specification allows {MaxNameLength}."));
        }

        // "a-1" passes, while "-a", "a-", "a--b", uppercase letters and underscores all fail.
        if (!NameShapeRegex().IsMatch(name))
        {
            findings.Add(new(SkillValidationSeverity.Error, "name",
                $"name '{name}' must be lowercase letters, digits, and single hyphens only, and may not start or end with a hyphen."));
        }

        // The comparison is ordinal, so case must match exactly. A null or blank folder name skips
        // this check.
        if (!string.IsNullOrWhiteSpace(skillDirectoryName)
            && !string.Equals(name, skillDirectoryName, StringComparison.Ordinal))
        {
            findings.Add(new(SkillValidationSeverity.Error, "name",
                $"name '{name}' does not match its directory '{skillDirectoryName}'. " +
                "The specification requires them to be identical."));
        }
    }

    private static void ValidateDescription(string? description, List<SkillValidationFinding> findings)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            findings.Add(new(SkillValidationSeverity.Error, "description",
                "SKILL.md must declare a description — it is what the agent matches against to decide when to use the skill."));
            return;
        }

        // 1,024 characters is accepted; 1,025 is an error.
        if (description.Length > MaxDescriptionLength)
        {
            findings.Add(new(SkillValidationSeverity.Error, "description",
                $"description is {description.Length} characters; the specification allows {MaxDescriptionLength}."));
        }
    }
}
