#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Injects dynamic context into the system prompt before each agent turn.
/// Implementations can pull from Memory, SearchIndex, user preferences, conversation
/// history, or any other source.
/// </summary>
public interface IContextInjector
{
    /// <summary>Short identifier used in logging and prompt markers.</summary>
    string Name { get; }

    /// <summary>
    /// Builds the context text for the given request. Return empty string to skip injection.
    /// </summary>
    Task<string> BuildAsync(
        ContextInjectionRequest request,
        CancellationToken ct = default);
}
