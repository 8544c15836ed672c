using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Abstractions;
using SydeTor.HarnessLearning;
using SydeTor.LlmRouting;
using SydeTor.Skills;

namespace SydeTor.Agent;

/// <summary>
/// Builds the narrative Resolution paragraph for a user-facing <see cref="TaskResult"/>.
/// </summary>
public static partial class AttemptSummarizer
{
    /// <summary>Public bridge for <see cref="SwarmAgent"/> counterexample selection.</summary>
    public static bool IsSuccessMarkerPublic(object? value) => IsSuccessMarker(value);

    /// <summary>Public bridge for <see cref="SwarmAgent"/> same-session prior-task detection.</summary>
    public static bool TryCoercePublicBool(object? value, out bool result) => TryCoerceBool(value, out result);
}
