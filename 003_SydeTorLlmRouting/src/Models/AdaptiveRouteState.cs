namespace SydeTor.LlmRouting.Models;

/// <summary>A provider, model and reasoning effort the adaptive work runs on.</summary>
public sealed record AdaptiveRouteState(string Provider, string Model, string? Effort = null)
{
    /// <summary>The effort the caller asked for before any adaptive change.</summary>
    public string? OriginalRequestEffort { get; init; }
    public decimal? MinimumCapabilityScore { get; init; }
    public decimal? CapabilityScore { get; init; }
    public bool IsUserPinned { get; init; }
}
