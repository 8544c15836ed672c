namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Point-in-time local-provider observation.
/// </summary>
public sealed record ProviderReadinessRecord(
    string ProviderName,
    ProviderReadinessState State,
    IReadOnlyList<string> AvailableModels,
    DateTime ObservedAtUtc,
    string? ExecutablePath = null,
    string? Version = null,
    string? Detail = null,
    string? Source = null);
