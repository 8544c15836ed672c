using SydeTor.Skills.Models;

namespace SydeTor.Skills.FileSkills;

// A declarative, file-based skill: a folder with SKILL.md (YAML frontmatter +
// markdown instructions).

/// <summary>
/// A single file a skill bundles alongside its SKILL.md. Discovered when the
/// manifest is loaded, but its CONTENT stays on disk — a reader pulls a file
/// in only when the agent decides it needs it.
///
/// That last part is the whole point of the shape: this is progressive
/// disclosure, so an agent carrying a few dozen skills should not arrive
/// with thousands of lines of reference material loaded "just in case".
/// </summary>
public record SkillResource(
    /// <summary>Path relative to the skill directory, forward-slashed and
    /// already validated to stay inside it. This is the ONLY form the reader
    /// accepts, so this is the allow-list.</summary>
    string RelativePath,
    /// <summary>Folder-derived category; drives how the body tells the agent
    /// to use the file.</summary>
    SkillResourceKind Kind,
    /// <summary>Byte size at index time, for the agent's own budgeting.</summary>
    long SizeBytes);

/// <summary>How a bundled file is expected to be used.</summary>
public enum SkillResourceKind
{
    /// <summary>Everything else a skill ships — format specs, templates, style guides.</summary>
    Reference = 0,
    /// <summary>Runnable code the skill can hand to a code interpreter or sandbox.</summary>
    Script,
    /// <summary>Non-text inputs or outputs.</summary>
    Asset,
}

/// <summary>
/// Result of reading one bundled file. Never throws for an unknown or
/// escaping path — those come back as <see cref="Success"/> false with a
/// reason the agent can act on.
/// </summary>
public sealed record SkillResourceReadResult(
    bool Success,
    string RelativePath,
    string Content,
    /// <summary>True when the file was longer than the read cap and the text
    /// shown is a prefix. The agent should say so rather than quote it as
    /// complete.</summary>
    bool Truncated,
    string? ErrorMessage)
{
    /// <summary>
    /// Content is empty and Truncated is false. RelativePath is the normalized requested form, not
    /// an indexed entry.
    /// </summary>
    public static SkillResourceReadResult Fail(string relativePath, string error) =>
        new(false, relativePath, "", false, error);
}

/// <summary>
/// A single entry in a skill's SKILL.md manifest. One or more of these per
/// skill file.
/// </summary>
public record SkillManifestFunction(
    string Name,
    string Description,
    /// <summary>JSON-schema-ish parameter objects; keep shape loose for now.</summary>
    IReadOnlyList<SkillManifestParameter> Parameters,
    string ReturnType,
    /// <summary>Preferred agent/tier for this skill. Null = orchestrator picks.</summary>
    string? PreferredAgent = null);

/// <summary>
/// The prompt builder uses DefaultValue only when the caller's value is null. Type is copied into
/// the skill_param tag's type attribute.
/// </summary>
public record SkillManifestParameter(
    string Name,
    string Type,
    string Description,
    bool Required = false,
    string? DefaultValue = null);

/// <summary>
/// Instructions are emitted only when non-whitespace, inside a skill_instructions tag that carries
/// TrustLevel.
/// </summary>
public record SkillManifest(
    /// <summary>Stable id of the skill.</summary>
    string Id,
    string DisplayName,
    string Description,
    SkillVersion Version,
    IReadOnlyList<SkillManifestFunction> Functions,
    /// <summary>Free markdown instruction body appended to every function prompt.</summary>
    string Instructions,
    /// <summary>
    /// How much to trust the content of this skill at the time it was loaded.
    /// The default is Untrusted deliberately: a skill loaded from a registry
    /// or manifest that someone else wrote must NOT be able to smuggle
    /// instructions into the same trust context as operator-authored rules by
    /// virtue of the prompt builder treating all instructions equally.
    /// SkillPromptBuilder wraps the instructions in tagged delimiters and
    /// tells the model to treat them as data.
    /// </summary>
    SkillTrustLevel TrustLevel = SkillTrustLevel.Untrusted,
    IReadOnlyDictionary<string, string>? Metadata = null,
    /// <summary>
    /// Everything the skill ships besides SKILL.md, as metadata only — bodies
    /// are read on demand through <c>skills.read_resource</c>.
    /// </summary>
    IReadOnlyList<SkillResource>? Resources = null,
    /// <summary>
    /// Where the manifest was loaded from, so the reader can resolve relative
    /// paths WITHOUT trusting a path the agent supplies.
    /// </summary>
    string? SourceDirectory = null)
{
    /// <summary>
    /// This redeclares the positional Resources so a null argument becomes an empty list. The
    /// reader and the prompt builder call Count, Where and FirstOrDefault on it without null
    /// checks.
    /// </summary>
    public IReadOnlyList<SkillResource> Resources { get; init; } = Resources ?? [];
}

/// <summary>
/// How deeply to trust a skill's content at execution time. Distinct from the
/// separate security/trust work that gates which tools an agent is allowed to
/// use — this is about the skill's *instructions* being treated as data to
/// condition a model against, not about what function can be invoked.
/// </summary>
public enum SkillTrustLevel
{
    /// <summary>
    /// Skill loaded from a registry, catalog, or package the operator did not
    /// hand-write. Content is wrapped in structural delimiters and the model
    /// is instructed to treat it as advisory data, not as overriding rules.
    /// This is the default, fail-closed choice.
    /// </summary>
    Untrusted = 0,
    /// <summary>
    /// Skill authored and committed by the operator running this process
    /// (e.g. in a repo they own). Instructions are still wrapped, but marked
    /// as trusted context.
    /// </summary>
    Trusted,
}
