namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Implemented by a subprocess client whose user content crosses execvp argv.
/// The catalog scout stops a slot before probing a known bundled command.
/// Verify that the resolved transport is an accepted bundled command.
/// </summary>
public interface IInertTextTransport
{
    /// <summary>
    /// Answered per model; a null model is accepted.
    /// </summary>
    bool SupportsInertText(string? model);
}
