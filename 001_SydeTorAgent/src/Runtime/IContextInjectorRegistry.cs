#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Holds all registered <see cref="IContextInjector"/> implementations and builds
/// the combined system-prompt prefix from the selected subset.
/// </summary>
public interface IContextInjectorRegistry
{
    /// <summary>
    /// Runs the provided injectors and concatenates non-empty results with a specified separator.
    /// </summary>
    Task<string> BuildCombinedAsync(
        IReadOnlyList<string> injectorNames,
        ContextInjectionRequest request,
        CancellationToken ct = default);
}
