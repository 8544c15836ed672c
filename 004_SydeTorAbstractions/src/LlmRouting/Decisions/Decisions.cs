/*
 * Immutable records describe a model-backed choice: how to reach the model, the state,
 * instructions and options offered, the choice returned with optional confidence, and candidate
 * models.
 */
namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Every property has a default, so an object initializer sets only the values that differ.
/// </summary>
public sealed record DecisionConnection
{
    public string Provider { get; init; } = "ollama";
    public string Endpoint { get; init; } = "http://127.0.0.1:11434/v1/systemone";
    public string Model { get; init; } = "nimble";
    public string CredentialName { get; init; } = "";
    public int TimeoutSeconds { get; init; } = 30;
}

public sealed record DecisionOption(string Id, string Description);

public sealed record ChoiceDecisionRequest(
    string State,
    string Instructions,
    IReadOnlyList<DecisionOption> Options);

public sealed record ChoiceDecision(
    string Choice,
    double? Confidence);

public sealed record ModelDecisionCandidate(
    string Id,
    string Route,
    string Model,
    string Description);
