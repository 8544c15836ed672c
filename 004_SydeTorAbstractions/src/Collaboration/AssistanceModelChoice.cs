namespace SydeTor.Abstractions.Collaboration;

/// <summary>One model option for an opinion or review.</summary>
public sealed record AssistanceModelChoice(
    string Key,
    string Provider,
    string Model,
    string? RouteName = null);
