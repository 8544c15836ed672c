using System.Text.RegularExpressions;

namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// A single authoring problem found in a SKILL.md manifest.
    /// </summary>
    public sealed record SkillValidationFinding(
        SkillValidationSeverity Severity,
        string Field,
        string Message);

    /// <summary>
    /// Validates a parsed manifest against the Agent Skills specification plus
    /// SwarmMarshal's runtime contract.
    /// </summary>
    public static partial class SkillManifestValidator
    {
        /// <summary>
        /// The longest skill name the Agent Skills specification permits.
        /// </summary>
        /// <remarks>
        /// This is the specification's limit, not SwarmMarshal's: a manifest
        /// that interoperates elsewhere may carry a maximum-length name, and
        /// rejecting it here while accepting it for execution would make this
        /// validator lie about portability.
        /// </remarks>
        public const int MaxNameLength = 64;

        /// <summary>The longest description the Agent Skills specification permits.</summary>
        public const int MaxDescriptionLength = 1024;

        /// <summary>The longest compatibility note the Agent Skills specification permits.</summary>
        public const int MaxCompatibilityLength = 500;

        /// <summary>
        /// Bodies longer than this load their full instructions into context on
        /// every use. The specification asks for under 500 lines; lacking a
        /// tokenizer here, a character budget stands in.
        /// </summary>
        public const int RecommendedInstructionChars = 20_000;

        /// <summary>
        /// The specification's name shape: lowercase letters, digits, and
        /// single interior hyphens — no leading or trailing hyphen.
        /// </summary>
        [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
        private static partial Regex NameShapeRegex();

        /// <summary>
        /// Returns every authoring finding for a manifest, or an empty list when
        /// the skill is clean.
        /// </summary>
        /// <param name="skillDirectoryName">
        /// The skill's directory name, when known. The specification requires a
        /// skill's name to match the directory that holds it; pass null only
        /// when validating detached manifest content.
        /// </param>
        public static IReadOnlyList<SkillValidationFinding> Validate(
            SkillManifest manifest,
            string? skillDirectoryName = null)
        {
            // A null manifest throws. Null or blank fields are reported as findings instead.
            ArgumentNullException.ThrowIfNull(manifest);

            var findings = new List<SkillValidationFinding>();

            // Name checks accumulate, so one name can get length, shape and directory errors
            // together.
            ValidateName(manifest.Name, skillDirectoryName, findings);
            ValidateDescription(manifest.Description, findings);

            // An over-long compatibility note is only a warning, unlike name and description, so
            // it never blocks loading.
            if (manifest.Compatibility.Length > MaxCompatibilityLength)
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Warning,
                    "compatibility",
                    $"compatibility is {manifest.Compatibility.Length} characters; the specification allows {MaxCompatibilityLength}."));
            }

            // The length is measured after the parser trimmed the body and counted in UTF-16
            // characters, not lines.
            if (manifest.Instructions.Length > RecommendedInstructionChars)
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Warning,
                    "instructions",
                    $"The instruction body is {manifest.Instructions.Length:N0} characters and loads in full every time this skill runs. " +
                    "Move detailed material into references/ so it is read only when needed."));
            }

            // One warning is added per recorded key, in frontmatter order; a repeated unknown key
            // warns twice.
            foreach (var unknown in manifest.UnknownKeys)
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Warning,
                    unknown,
                    $"Frontmatter key '{unknown}' is not part of the Agent Skills specification and is not understood by SwarmMarshal. " +
                    "Put author-defined values under 'metadata:' so other agents preserve them."));
            }

            return findings;
        }

        /// <summary>
        /// True when findings contain no blocking errors — the skill is safe to load.
        /// </summary>
        public static bool IsLoadable(IEnumerable<SkillValidationFinding> findings) =>
            !findings.Any(f => f.Severity == SkillValidationSeverity.Error);

        private static void ValidateName(
            string? name,
            string? skillDirectoryName,
            List<SkillValidationFinding> findings)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "name",
                    "SKILL.md must declare a name in its YAML frontmatter."));
                // A blank name stops here, so it gets one error rather than shape and directory
                // errors as well.
                return;
            }

            if (name.Length > MaxNameLength)
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "name",
                    $"name is {name.Length} characters; the specification allows {MaxNameLength}."));
            }

            // Uppercase, underscores, doubled hyphens and edge hyphens all fail here. Length is
            // checked separately, so a well-shaped 70-character name gets only the length error.
            if (!NameShapeRegex().IsMatch(name))
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "name",
                    $"name '{name}' must be lowercase letters, digits, and single hyphens only, and may not start or end with a hyphen."));
            }

            // This is a case-sensitive ordinal match, skipped when no directory name is given.
            if (!string.IsNullOrWhiteSpace(skillDirectoryName) &&
                !string.Equals(name, skillDirectoryName, StringComparison.Ordinal))
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "name",
                    $"name '{name}' does not match its directory '{skillDirectoryName}'. " +
                    "The specification requires them to be identical."));
            }
        }

        private static void ValidateDescription(
            string? description,
            List<SkillValidationFinding> findings)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "description",
                    "SKILL.md must declare a description — it is what the agent matches against to decide when to use the skill."));
                return;
            }

            // Exactly 1024 characters passes; only longer descriptions fail.
            if (description.Length > MaxDescriptionLength)
            {
                findings.Add(new SkillValidationFinding(
                    SkillValidationSeverity.Error,
                    "description",
                    $"description is {description.Length} characters; the specification allows {MaxDescriptionLength}."));
            }
        }
    }
}
