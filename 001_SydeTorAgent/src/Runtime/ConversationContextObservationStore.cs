using System.Collections.Concurrent;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Holds the latest context-attempt view of each conversation; an attempt's observation
/// publishes a new view on every change, and a later view replaces the earlier one.
/// </summary>
public sealed class ConversationContextObservationStore
{
    private readonly ConcurrentDictionary<string, ContextAttemptView> _latest = new(StringComparer.Ordinal);

    public void Publish(string conversationId, ContextAttemptView view)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentNullException.ThrowIfNull(view);
        _latest[conversationId] = view;
    }
}
