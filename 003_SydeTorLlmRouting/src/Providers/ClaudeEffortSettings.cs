using System;
using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Normalises the provider setting and its typed override.  Accepted levels are
/// low, medium, high, xhigh and max.
/// </summary>
internal static class ClaudeEffortSettings
{
    internal static string? Resolve(string model, LlmGenerationParameters? parameters, IReadOnlyDictionary<string, object>? settings)
    {
        var raw = parameters is { Reasoning: not LlmReasoningMode.Default }
            ? parameters.Reasoning.ToString().ToLowerInvariant()
            : settings?.GetValueOrDefault("reasoning_effort")?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (raw is not ("low" or "medium" or "high" or "xhigh" or "max"))
            throw new NotSupportedException("This Claude model does not support the selected effort level.");
        return raw;
    }
}
