/*
 * Holds one provider's readiness state and model list at an observed time, plus optional path,
 * version, detail and source.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed record ProviderReadinessRecord(
    string ProviderName,
    ProviderReadinessState State,
    IReadOnlyList<string> AvailableModels,
    DateTime ObservedAtUtc,
    string? ExecutablePath = null,
    string? Version = null,
    string? Detail = null,
    string? Source = null);
