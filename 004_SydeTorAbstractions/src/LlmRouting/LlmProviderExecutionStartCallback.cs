/*
 * Wraps an action so it runs at most once, even when several threads call TryInvoke at the same
 * time.
 */
using System;
using System.Threading;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Synchronous, exactly-once callback invoked when provider execution starts.
/// It receives no arguments.
/// </summary>
public sealed class LlmProviderExecutionStartCallback
{
    private readonly Action _callback;
    private int _invoked;

    public LlmProviderExecutionStartCallback(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        _callback = callback;
    }

    public bool HasStarted => Volatile.Read(ref _invoked) != 0;

    public bool TryInvoke()
    {
        // The flag is set before the callback runs, so HasStarted is already true if the callback
        // throws, and the callback is never retried.
        if (Interlocked.CompareExchange(ref _invoked, 1, 0) != 0)
            return false;
        _callback();
        return true;
    }
}
