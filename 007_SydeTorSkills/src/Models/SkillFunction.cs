namespace SydeTor.Skills.Models;

/// <summary>
/// Represents a function within a skill that can be invoked by agents.
/// Functions are the executable units within a skill package.
/// </summary>
public class SkillFunction
{
    /// <summary>Unique name of the function within the skill (e.g., "TriageEmail").</summary>
    public required string Name { get; init; }

    /// <summary>Human-readable description of what this function does.</summary>
    public string Description { get; init; } = "";

    /// <summary>Parameters that this function accepts.</summary>
    public List<SkillParameter> Parameters { get; init; } = new();

    /// <summary>The return type of the function (e.g., "string", "TriageResult").</summary>
    public string ReturnType { get; init; } = "string";

    /// <summary>Whether this function supports streaming responses.</summary>
    public bool SupportsStreaming { get; init; } = false;

    /// <summary>Whether this function is async.</summary>
    public bool IsAsync { get; init; } = true;
}

/// <summary>
/// Describes a parameter that a skill function accepts.
/// </summary>
public class SkillParameter
{
    /// <summary>Name of the parameter.</summary>
    public required string Name { get; init; }

    /// <summary>Human-readable description.</summary>
    public string Description { get; init; } = "";

    /// <summary>Type of the parameter (e.g., "string", "int", "object").</summary>
    public required string Type { get; init; }

    /// <summary>Whether this parameter is required.</summary>
    public bool IsRequired { get; init; } = true;

    /// <summary>Default value if not provided.</summary>
    public object? DefaultValue { get; init; }

    /// <summary>Valid values for enums or restricted types.</summary>
    public List<string>? ValidValues { get; init; }

    /// <summary>
    /// Optional skill function that supplies dynamic UI choices for this parameter.
    /// A value such as "skill:mail.ListAccounts" is resolved by the active UI
    /// catalog. Saved literal values remain valid if the provider is unavailable.
    /// </summary>
    public string? OptionsSource { get; init; }

    /// <summary>
    /// Parameters whose current values define or filter this parameter's options.
    /// These are supplied to the provider and should also appear before this
    /// parameter in the function's order.
    /// </summary>
    public List<string> DependsOn { get; init; } = [];
}

/// <summary>
/// A display/value pair returned dynamically by a parameter options provider.
/// </summary>
/// <param name="Value">Canonical value stored by the function or settings.</param>
/// <param name="Label">Human-readable label shown by the UI.</param>
/// <param name="Description">Optional secondary help text.</param>
/// <param name="IsDefault">Optional provider hint for preselection.</param>
public sealed record SkillParameterOption(
    string Value,
    string Label,
    string? Description = null,
    bool IsDefault = false);

/// <summary>
/// Context supplied to a skill function that returns dynamic parameter choices.
/// </summary>
/// <param name="OptionsSource">The requested provider function.</param>
/// <param name="SkillId">Owning skill ID.</param>
/// <param name="FunctionName">Function being edited.</param>
/// <param name="ParameterName">Parameter requesting choices.</param>
/// <param name="Dependencies">Dependency list from the parameter metadata.</param>
/// <param name="CurrentValues">Current in-flight values by parameter name.</param>
public sealed record SkillParameterOptionsRequest(
    string OptionsSource,
    string SkillId,
    string FunctionName,
    string ParameterName,
    IReadOnlyList<string> Dependencies,
    IReadOnlyDictionary<string, string> CurrentValues);
