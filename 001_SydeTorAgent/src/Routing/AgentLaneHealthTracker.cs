/*
 * Keeps an in-memory, thread-safe map from a trimmed, optionally scope-prefixed lane key to an
 * expiry time and reason. MarkUnavailable writes entries, Clear removes them, and IsUnavailable
 * drops expired entries when it reads them.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Routing;

/// <summary>
/// Process-local lane availability memory. Keys are stable configured-endpoint identities, not model input.
/// </summary>
public sealed class AgentLaneHealthTracker
{
    private const char ScopeSeparator = '\u001F';
    /// <summary>
    /// Keys compare case-insensitively, so "Lane" and "lane" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Until, string Reason)> _unavailable =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeProvider _time;

    public AgentLaneHealthTracker(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public void MarkUnavailable(string laneKey, string reason, TimeSpan cooldown, string? scope = null)
    {
        // A zero or negative cooldown, or a blank key, is ignored and leaves any existing entry
        // untouched.
        if (cooldown <= TimeSpan.Zero || string.IsNullOrWhiteSpace(laneKey)) return;
        // Overwrites any earlier entry, even one that expires later.
        _unavailable[Key(scope, laneKey)] = (_time.GetUtcNow() + cooldown, reason);
    }

    public void Clear(string laneKey, string? scope = null)
    {
        if (!string.IsNullOrWhiteSpace(laneKey)) _unavailable.TryRemove(Key(scope, laneKey), out _);
    }

    public bool IsUnavailable(string laneKey, out string reason, string? scope = null)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(laneKey)) return false;
        var key = Key(scope, laneKey);
        if (!_unavailable.TryGetValue(key, out var entry)) return false;
        if (entry.Until <= _time.GetUtcNow())
        {
            _unavailable.TryRemove(KeyValuePair.Create(key, entry));
            return false;
        }
        // 90 seconds left gives 1.5 minutes, rounded up to 2; Max keeps the figure at least 1.
        var remaining = entry.Until - _time.GetUtcNow();
        reason = $"{entry.Reason} (retrying in {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} min)";
        return true;
    }

    /// <summary>
    /// A blank scope yields the unscoped key, so it matches calls made without a scope.
    /// </summary>
    private static string Key(string? scope, string laneKey)
        => string.IsNullOrWhiteSpace(scope) ? laneKey.Trim() : $"{scope.Trim()}{ScopeSeparator}{laneKey.Trim()}";
}
