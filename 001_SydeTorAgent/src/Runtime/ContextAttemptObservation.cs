/*
 * Tracks one context-preparation attempt for a task turn as an immutable snapshot, swapping in a
 * modified copy on each event and passing every new snapshot to the publish callback. Begin must
 * run first; each other method returns without publishing while no snapshot exists. Switch starts
 * a new attempt with a fresh id and keeps the current sources, and SystemSources puts system
 * sources ahead of those given to Begin. The preflight, reduction and compaction lists each keep
 * only their 16 newest entries.
 */
using SydeTor.Abstractions.Security;
using System.Collections.Immutable;

namespace SydeTor.Agent.Runtime;

public sealed class ContextAttemptObservation(
    string taskId,
    long turn,
    Action<ContextAttemptView> publish)
{
    private ContextAttemptView? _current;
    /// <summary>
    /// Holds the sources from Begin separately, so each SystemSources call replaces earlier system
    /// sources instead of stacking them.
    /// </summary>
    private ImmutableArray<ContextSourceView> _initialSources;

    public void Begin(
        int attempt,
        string lane,
        bool native,
        IReadOnlyList<ContextSourceView> supplied)
    {
        _initialSources = [.. supplied.Take(32)];
        _current = new(
            Guid.NewGuid(),
            taskId,
            turn,
            attempt,
            SafeIdentifier(lane) ?? "Unknown route",
            native,
            _initialSources,
            ImmutableArray<ContextPreflightView>.Empty,
            ImmutableArray<ContextCompactionView>.Empty);
        publish(_current);
    }

    public void Switch(int attempt, string lane)
    {
        var current = _current;
        if (current is null) return;
        // Native and Sources carry over, while the three history lists and State reset as for a
        // new attempt.
        _current = current with
        {
            Id = Guid.NewGuid(),
            Attempt = attempt,
            Lane = SafeIdentifier(lane) ?? "Unknown route",
            State = "Preparing",
            Reductions = ImmutableArray<ContextReductionView>.Empty,
            Preflights = ImmutableArray<ContextPreflightView>.Empty,
            Compactions = ImmutableArray<ContextCompactionView>.Empty,
        };
        publish(_current);
    }

    public void SystemSources(IReadOnlyList<ContextSourceView> sources)
    {
        var current = _current;
        if (current is null) return;
        _current = current with
        {
            Sources = sources.Take(128).Concat(_initialSources).ToImmutableArray(),
        };
        publish(_current);
    }

    public void Preflight(ContextPreflightView item)
    {
        var current = _current;
        if (current is null) return;
        // Provider or Model values that SafeIdentifier rejects become null rather than being
        // stored.
        item = item with
        {
            Provider = SafeIdentifier(item.Provider),
            Model = SafeIdentifier(item.Model),
        };
        _current = current with
        {
            State = "Preflight checked",
            Preflights = current.Preflights.TakeLast(15).Append(item).ToImmutableArray(),
        };
        publish(_current);
    }

    public void Reduced(ContextReductionView reduction)
    {
        var current = _current;
        if (current is null) return;
        _current = current with
        {
            Reductions = current.Reductions.TakeLast(15).Append(reduction).ToImmutableArray(),
        };
        publish(_current);
    }

    public void Compacted(WorkingContextCompactionCompleted item)
    {
        var current = _current;
        if (current is null) return;
        var view = new ContextCompactionView(
            item.Reason.ToString(),
            item.OriginalCharacters,
            item.CompactedCharacters,
            item.CompactedMessageCount)
        { Applied = item.Applied };
        _current = current with
        {
            Compactions = current.Compactions.TakeLast(15).Append(view).ToImmutableArray(),
        };
        publish(_current);
    }

    /// <summary>
    /// Returns the value unchanged only when it is 1 to 256 characters long, has no control
    /// characters, "://", backslash or leading slash, and credential scrubbing leaves it identical;
    /// otherwise returns null.
    /// </summary>
    public static string? SafeIdentifier(string? value)
    {
        if (value is null || value.Length is 0 or > 256 ||
            value.Any(char.IsControl) || value.Contains("://", StringComparison.Ordinal) ||
            value.Contains('\\') || value.StartsWith('/') ||
            !string.Equals(value, CredentialPatterns.Scrub(value, "[redacted]"), StringComparison.Ordinal)) return null;
        return value;
    }
}
