namespace SydeTor.Skills.FileSkills
{
    /// <summary>
    /// Classification of a file inside a skill package, matching the Agent
    /// Skills specification's recommended subdirectories.
    /// </summary>
    public enum SkillResourceKind
    {
        /// <summary>Any file outside the conventional subdirectories.</summary>
        Other,
        /// <summary>Executable code under <c>scripts/</c>.</summary>
        Script,
        /// <summary>Further documentation under <c>references/</c>.</summary>
        Reference,
        /// <summary>Templates, schemas, and other assets under <c>assets/</c>.</summary>
        Asset,
    }

    /// <summary>
    /// A file declared by a skill package: its path relative to the skill
    /// root, its <see cref="SkillResourceKind"/>, and its size in bytes.
    /// </summary>
    public sealed record SkillResource(
        string RelativePath,
        SkillResourceKind Kind,
        long SizeBytes);
}
