/*
 * Immutable data for an authored skill, written out by the manifest writer; name, description and
 * body are required, while category, function type and the lists have defaults.
 */
namespace SydeTor.Skills.FileSkills;

public sealed record AuthoredSkillManifest
{
    public required string Name { get; init; }

    public required string Description { get; init; }

    public string Category { get; init; } = "External";

    public string FunctionType { get; init; } = "default";

    public IReadOnlyList<string> Keywords { get; init; } = [];

    public IReadOnlyList<string> AllowedTools { get; init; } = [];

    public IReadOnlyList<AuthoredSkillFunction> Functions { get; init; } = [];

    public required string Body { get; init; }
}
