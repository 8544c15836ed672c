using SydeTor.Services.Abstractions;

namespace SydeTor.Vibes.Agents;

/// <summary>
/// Answers questions about an app.
/// </summary>
public interface IVibeAppConsult
{
    /// <summary>Asks a question about the app.</summary>
    Task<VibeConsultAnswer> AskAsync(
        Models.VibeAppDefinition app,
        string question,
        CancellationToken ct = default);
}
