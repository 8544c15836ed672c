using System;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Machine-readable description of one active route cooldown.
/// </summary>
public sealed record LlmRouteCooldownRecord(
    string ProviderName,
    string Model,
    DateTime ExhaustedUntilUtc,
    string Reason,
    DateTime RecordedAtUtc,
    LlmFailureCategory? Category,
    int ConsecutiveFailures);
