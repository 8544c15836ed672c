/*
 * A provider-side hook for rebuilding a prompt when JSON recovery is needed.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// A narrow capability for providers that build their own JSON recovery
/// prompt from the original prompt. Returns null when no recovery prompt
/// is offered.
/// </summary>
public interface ILlmJsonRecoveryPromptProvider
{
    /// <summary>
    /// Takes only the original prompt text, not the failed reply.
    /// </summary>
    string? BuildJsonRecoveryPrompt(string originalPrompt);
}
