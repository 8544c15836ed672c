/*
 * Holds per-conversation state that lets the model request one context compaction at a time. The
 * agent loop reports progress through NotifyIteration. TrySchedule validates the request, scrubs
 * credential patterns, truncates the text and enforces both a cooldown and a single pending
 * request. TryTake hands the request to the consumer once and records that iteration as the last
 * compaction, which starts the next cooldown. Clear drops a conversation's state.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Runtime;

public sealed record ModelCompactionRequest(
    string PhaseSummary,
    IReadOnlyList<string>? KeepFacts = null);

public sealed class ModelCompactionCoordinator
{
    public const int DefaultMinIterationGap = 3;
    private const int MaxPhaseSummaryChars = 2_000;
    private const int MaxFacts = 12;
    private const int MaxFactChars = 300;

    private sealed class State
    {
        private readonly object _gate = new();
        public int CurrentIteration;
        /// <summary>
        /// The large negative start makes the first request pass the cooldown; at iteration 0 the
        /// gap is 1073741824, far above 3.
        /// </summary>
        public int LastCompactedIteration = -1_073_741_824;
        public ModelCompactionRequest? Pending;

        public object Gate => _gate;
    }

    private readonly ConcurrentDictionary<string, State> _states = new(StringComparer.Ordinal);

    public void NotifyIteration(string conversationId, int iteration)
    {
        if (string.IsNullOrWhiteSpace(conversationId)) return;
        var state = _states.GetOrAdd(conversationId, _ => new State());
        lock (state.Gate)
        {
            state.CurrentIteration = iteration;
        }
    }

    /// <summary>
    /// The cooldown counts iterations since the last request was taken, not since one was
    /// scheduled.
    /// </summary>
    public (bool Ok, string Message) TrySchedule(string conversationId, ModelCompactionRequest request, int minIterationGap = DefaultMinIterationGap)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
            return (false, "No active conversation context is available.");
        if (request is null || string.IsNullOrWhiteSpace(request.PhaseSummary))
            return (false, "phaseSummary is required.");

        // Sanitizing happens before the lock, so the scrub and truncation work does not hold the
        // conversation's gate.
        var phaseSummary = SanitizeBound(request.PhaseSummary, MaxPhaseSummaryChars);
        if (string.IsNullOrWhiteSpace(phaseSummary))
            return (false, "phaseSummary is empty after sanitization.");

        var facts = new List<string>();
        if (request.KeepFacts is not null)
        {
            foreach (var raw in request.KeepFacts)
            {
                // The cap counts facts that were kept; blank or fully scrubbed facts are skipped
                // without using a slot.
                if (facts.Count >= MaxFacts) break;
                var f = SanitizeBound(raw, MaxFactChars);
                if (!string.IsNullOrWhiteSpace(f)) facts.Add(f);
            }
        }

        var state = _states.GetOrAdd(conversationId, _ => new State());
        lock (state.Gate)
        {
            // For example, with the last compaction at 5, the current iteration at 6 and a gap of
            // 3, since is 1 and the caller is told to wait 2 more. A gap below 1 is treated as 1,
            // so a second compaction in the same iteration is always refused.
            var since = state.CurrentIteration - state.LastCompactedIteration;
            if (since < Math.Max(1, minIterationGap))
            {
                var missing = Math.Max(1, minIterationGap) - since;
                return (false, $"Context checkpoint is on cooldown; wait {missing} more iteration(s) before requesting another checkpoint.");
            }

            // The cooldown is checked first, so a cooldown message takes precedence over the
            // already-pending one.
            if (state.Pending is not null)
                return (false, "A context checkpoint is already scheduled for the next step.");

            // The stored request holds the sanitized summary and facts, not the caller's original
            // values.
            state.Pending = new ModelCompactionRequest(phaseSummary, facts);
            return (true, "Context checkpoint scheduled before the next model step.");
        }
    }

    public ModelCompactionRequest? TryTake(string conversationId)
    {
        // Taking from an unknown conversation returns null without creating state.
        if (string.IsNullOrWhiteSpace(conversationId) || !_states.TryGetValue(conversationId, out var state))
            return null;

        lock (state.Gate)
        {
            var request = state.Pending;
            if (request is null) return null;
            state.Pending = null;
            // Consuming the request, not scheduling it, marks the compaction iteration.
            state.LastCompactedIteration = state.CurrentIteration;
            return request;
        }
    }

    public void Clear(string conversationId)
    {
        if (!string.IsNullOrWhiteSpace(conversationId))
            _states.TryRemove(conversationId, out _);
    }

    private static string SanitizeBound(string? value, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // The scrub runs before truncation, so a credential is masked before any cut; the cut can
        // still end partway through the "[redacted]" marker.
        var normalized = SydeTor.Abstractions.Security.CredentialPatterns.Scrub(value.Trim(), "[redacted]");
        return normalized.Length <= maxChars
            ? normalized
            : normalized[..maxChars];
    }
}
