/*
 * Test ToolUseProvider for null before using it; a non-null adapter is the only sign that tool use
 * was built for this provider.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional capability for a provider instance that exposes its concrete
/// tool-use adapter after explicit registration/composition. Implementations
/// must return null when their configuration/build did not create an adapter;
/// null means unsupported, never an empty adapter that could execute tools.
/// </summary>
public interface IToolUseProviderSource
{
    IToolUseProvider? ToolUseProvider { get; }
}
