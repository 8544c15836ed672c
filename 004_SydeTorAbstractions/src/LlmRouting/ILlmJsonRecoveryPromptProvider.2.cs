namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Provider-specific same-call recovery for callers that explicitly ask for
/// validated JSON. Consumers must still pass the returned prompt through their
/// normal JSON parser and contract validation.
/// </summary>
public interface ILlmJsonRecoveryPromptProvider
{
    /// <summary>Build an adapter-owned continuation prompt for this exact request.</summary>
    string BuildJsonRecoveryPrompt(string originalPrompt);
}
