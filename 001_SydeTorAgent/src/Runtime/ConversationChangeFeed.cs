/*
 * Fans out change notifications per conversation. Callers subscribe to a conversation id, and
 * Publish signals every current subscriber of that id. Disposing a subscription unregisters it and
 * completes its reader. All dictionary changes and signals happen under one lock. Each
 * subscription's channel holds at most one pending value and drops the older one, so a slow reader
 * learns that something changed but not how many times.
 */
using System.Threading.Channels;

namespace SydeTor.Agent.Runtime;

public sealed class ConversationChangeFeed
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys use ordinal comparison, so ids that differ only in case are separate conversations; an
    /// entry exists only while it has at least one subscriber.
    /// </summary>
    private readonly Dictionary<string, HashSet<Subscription>> _subscriptions = new(StringComparer.Ordinal);

    public Subscription Subscribe(string conversationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(conversationId, out var subscribers))
            {
                subscribers = new HashSet<Subscription>();
                _subscriptions.Add(conversationId, subscribers);
            }

            var subscription = new Subscription(this, conversationId);
            subscribers.Add(subscription);
            return subscription;
        }
    }

    public void Publish(string conversationId)
    {
        lock (_gate)
        {
            // Publishing to an id with no subscribers does nothing, and no signal is kept for
            // anyone who subscribes later.
            if (_subscriptions.TryGetValue(conversationId, out var subscribers))
                foreach (var subscription in subscribers) subscription.Signal();
        }
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate)
        {
            if (_subscriptions.TryGetValue(subscription.ConversationId, out var subscribers))
            {
                subscribers.Remove(subscription);
                // Removing the empty set keeps the dictionary from growing with conversations that
                // no one watches anymore.
                if (subscribers.Count == 0) _subscriptions.Remove(subscription.ConversationId);
            }

            subscription.Complete();
        }
    }

    public sealed class Subscription : IDisposable
    {
        private readonly ConversationChangeFeed _owner;

        private readonly Channel<bool> _changes = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, AllowSynchronousContinuations = false });

        internal Subscription(ConversationChangeFeed owner, string conversationId)
        {
            _owner = owner;
            ConversationId = conversationId;
        }

        public string ConversationId { get; }
        public ChannelReader<bool> Changes => _changes.Reader;
        internal void Signal() => _changes.Writer.TryWrite(true);
        internal void Complete() => _changes.Writer.TryComplete();
        public void Dispose() => _owner.Remove(this);
    }
}
