namespace SydeTor.Agent.Interactions;

/// <summary>
/// One typed value an interaction asks for. A secret field never carries a default; Choices, when
/// present, lists the only values the field accepts.
/// </summary>
public sealed record InteractionFormField(
    string Name,
    string Label,
    string Kind,
    bool IsSecret,
    string? Description = null)
{
    public string? Default { get; init; }
    public IReadOnlyList<InteractionChoice>? Choices { get; init; }
}
