namespace SydeTor.LlmRouting.Models;

/// <summary>The change an adaptive decision proposes for the route of the work.</summary>
public enum AdaptiveAction
{
    /// <summary>Keep the current route; recorded but never reported.</summary>
    Stay,

    /// <summary>Move to a route with a higher capability score.</summary>
    UpgradeForCapability,
}
