/*
 * Stores and reports context-window token ceilings seen per provider and model. Only Record and
 * TryGet must be implemented; every other member has a default body that stores nothing and
 * reports no value, so implementations opt in.
 */
using System;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Observations of a resolved route's actual context-window ceiling.
/// </summary>
public interface ILlmRouteContextWindowObservations
{
    void Record(string provider, string model, int windowTokens);

    bool TryGet(string provider, string model, out int windowTokens);

    /// <summary>
    /// The default reports false with windowTokens set to 0, so callers must test the return value
    /// rather than treat 0 as a limit.
    /// </summary>
    bool TryGetRuntimeDefault(string provider, out int windowTokens)
    {
        windowTokens = 0;
        return false;
    }

    void RecordDefaultWindow(
        string provider,
        string model,
        int windowTokens)
    {
    }

    void RecordMaximumWindow(
        string provider,
        string model,
        int windowTokens)
    {
    }

    bool TryGetMaximumWindow(string provider, string model, out int windowTokens)
    {
        windowTokens = 0;
        return false;
    }

    void SuspendMaximumWindow(
        string provider,
        string model,
        TimeSpan duration)
    {
    }

    void ForgetProvider(string provider)
    {
    }
}
