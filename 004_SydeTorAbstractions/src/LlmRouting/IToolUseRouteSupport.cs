/*
 * Accepts a null provider name, so callers need not check before asking.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Route support facade for tool use: reports whether a provider can carry
/// tool-use routes.
/// </summary>
public interface IToolUseRouteSupport
{
    bool Supports(string? providerName);
}
